/*
 * Holds one directory account's identifiers and names, and exposes it to zone handling through
 * IZonableItem members that read Sid, DisplayName and SamName. Three EqualityComparer subclasses
 * match accounts case-insensitively on Sid, SamName or PrincipalName. Each shares one instance
 * through a static Instance property, for use in hashed sets, dictionaries or Distinct. Extension
 * methods turn an account into user, machine or general display text, or into a domain-qualified
 * SAM name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Console.Common
{
    [Serializable]
    public class ADAccountModel : ICloneable, IZonableItem, IZonableItemIdentifier
    {
        public ADAccountModel()
        {
        }

        /// <summary>
        /// Sid is required here; displayName, samName and domain may be null.
        /// </summary>
        public ADAccountModel(string sid, string displayName, string samName, string domain)
        {
            if (sid == null)
            {
                throw new ArgumentNullException("sid");
            }

            this.Sid = sid;
            this.DisplayName = displayName;
            this.SamName = samName;
            this.Domain = domain;
        }

        public ADAccountModel(string sid, string displayName, string samName)
        {
            if (sid == null)
            {
                throw new ArgumentNullException("sid");
            }

            this.Sid = sid;
            this.DisplayName = displayName;
            this.SamName = samName;
            this.Domain = null;
        }

        /// <summary>
        /// For accounts known only by SAM name, Sid stays null, so ZonableItemId and the Sid
        /// comparer both see null for these.
        /// </summary>
        public ADAccountModel(string displayName, string samName)
        {
            if (samName == null)
            {
                throw new ArgumentNullException("samName");
            }

            this.Sid = null;
            this.DisplayName = displayName;
            this.SamName = samName;
            this.Domain = null;
        }

        public string Sid { get; set; }
        public string DisplayName { get; set; }
        public string SamName { get; set; }
        public string DnsName { get; set; }
        public string Domain { get; set; }
        public string Container { get; set; }
        public string PrincipalName { get; set; }
        public Nullable<bool> IsGroup { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, but every field is a string or a nullable value,
        /// so the copy shares no mutable state with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public string ZoneName { get; set; }
        public Nullable<Guid> ZoneId { get; set; }

        /// <summary>
        /// This is null when the account was built without a SID.
        /// </summary>
        public string ZonableItemId
        {
            get { return Sid; }
        }

        public ZonableItemType Type
        {
            // Every instance reports User, whatever its other fields hold.
            get { return ZonableItemType.User; }
        }

        public string ZonableItemName
        {
            get { return DisplayName; }
        }

        public string ZonableItemDescription
        {
            get { return SamName; }
        }
    }

    public class ADAccountModelSidEqualityComparer : EqualityComparer<ADAccountModel>
    {
        /// <summary>
        /// This single stateless instance is returned by Instance.
        /// </summary>
        private static readonly ADAccountModelSidEqualityComparer SidComparer = new ADAccountModelSidEqualityComparer();

        /// <summary>
        /// Null accounts and accounts with a null Sid hash to 0, which agrees with Equals treating
        /// two null Sids as equal.
        /// </summary>
        public override int GetHashCode(ADAccountModel obj)
        {
            return obj != null && obj.Sid != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Sid) : 0;
        }

        public override bool Equals(ADAccountModel x, ADAccountModel y)
        {
            // Two null accounts are equal, and a null account never equals a non-null one.
            // Otherwise the Sids are compared ordinally ignoring case, so "s-1-5-18" equals
            // "S-1-5-18".
            return x != null
                ? y != null && StringComparer.OrdinalIgnoreCase.Equals(x.Sid, y.Sid)
                : y == null;
        }

        public static ADAccountModelSidEqualityComparer Instance
        {
            get { return SidComparer; }
        }
    }

    public class ADAccountModelSamEqualityComparer : EqualityComparer<ADAccountModel>
    {
        private static readonly ADAccountModelSamEqualityComparer SamComparer = new ADAccountModelSamEqualityComparer();

        public override int GetHashCode(ADAccountModel obj)
        {
            return obj != null && obj.SamName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj.SamName) : 0;
        }

        /// <summary>
        /// The null rules match the Sid comparer but apply to SamName, so "ADMIN" and "admin"
        /// match.
        /// </summary>
        public override bool Equals(ADAccountModel x, ADAccountModel y)
        {
            return x != null
                ? y != null && StringComparer.OrdinalIgnoreCase.Equals(x.SamName, y.SamName)
                : y == null;
        }

        public static ADAccountModelSamEqualityComparer Instance
        {
            get { return SamComparer; }
        }
    }

    public class ADAccountModelUpnEqualityComparer : EqualityComparer<ADAccountModel>
    {
        private static readonly ADAccountModelUpnEqualityComparer UpnComparer = new ADAccountModelUpnEqualityComparer();

        public override int GetHashCode(ADAccountModel obj)
        {
            return obj != null && obj.PrincipalName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj.PrincipalName) : 0;
        }

        /// <summary>
        /// The same null and case rules apply to PrincipalName; two accounts with no PrincipalName
        /// count as equal.
        /// </summary>
        public override bool Equals(ADAccountModel x, ADAccountModel y)
        {
            return x != null
                ? y != null && StringComparer.OrdinalIgnoreCase.Equals(x.PrincipalName, y.PrincipalName)
                : y == null;
        }

        public static ADAccountModelUpnEqualityComparer Instance
        {
            get { return UpnComparer; }
        }
    }

    public static class ADAccountModelExtensions
    {
        public static string GetUserDisplayName(this ADAccountModel value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // When a SAM name exists it is both the fallback and the parenthesised suffix; without
            // one, the Sid takes both roles.
            if (value.SamName != null)
            {
                // A display name that is empty or only repeats the Sid or SAM name adds nothing,
                // so the SAM name alone is returned.
                if (string.IsNullOrEmpty(value.DisplayName) || value.DisplayName == value.Sid ||
                    value.DisplayName == value.SamName)
                {
                    return value.SamName;
                }

                // For example, DisplayName "Build Agent" with SamName "svc1" gives "Build Agent
                // (svc1)".
                return string.Format(CultureInfo.CurrentCulture, "{0} ({1})", value.DisplayName, value.SamName);
            }

            // This is reached only when SamName is null. It returns the Sid, which may itself be
            // null, or "DisplayName (Sid)".
            return string.IsNullOrEmpty(value.DisplayName) || value.DisplayName == value.Sid
                ? value.Sid
                : string.Format(CultureInfo.CurrentCulture, "{0} ({1})", value.DisplayName, value.Sid);
        }

        public static string GetMachineDisplayName(this ADAccountModel value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Only a null DnsName falls back to Sid; an empty DnsName is returned as is.
            return value.DnsName ?? value.Sid;
        }

        public static string GetDisplayName(this ADAccountModel value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Unlike GetMachineDisplayName, this skips an empty DnsName in favour of SamName.
            var accountName = !string.IsNullOrEmpty(value.DnsName) ? value.DnsName : value.SamName;

            if (accountName != null)
            {
                return string.IsNullOrEmpty(value.DisplayName)
                    ? accountName
                    : string.Format(CultureInfo.CurrentCulture, "{0} ({1})", value.DisplayName, accountName);
            }

            // With neither DnsName nor SamName, the Sid alone is returned, possibly null, and
            // DisplayName is ignored.
            return value.Sid;
        }

        public static string GetSamName(this ADAccountModel value)
        {
            // Unlike the other extensions, this accepts a null value and returns null for it.
            var account = value != null ? value.SamName : null;
            var domain = value != null ? value.Domain : null;

            // Domain "DOM" with SamName "svc1" gives "DOM\svc1". A missing domain or account is
            // returned unchanged, and so is an account that already contains a backslash, such as
            // "DOM\svc1".
            return string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(account) || account.Contains(@"\")
                ? account
                : domain + @"\" + account;
        }
    }
}
