/*
 * Holds a named group of virtual application packages built from a raw policy string, plus string
 * keys for the group's metadata. The string's first "|" segment is split on ";" into id, name and
 * description, and a display prefix is removed from the name. Properties fall back to inherited
 * metadata lookups when no value has been set.
 */
using System.Collections.Generic;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// The metadata keys are public constants, so other code can read the same fields by name.
    /// </summary>
    [System.CLSCompliant(true)]
    public class IsolationGroup : AppVEntity
    {
        public const string InUseConstant = "InUse";
        public const string PriorityConstant = "Priority";

        public const string GroupIdConstant = "GroupId";
        public const string VersionIdConstant = "VersionId";
        public const string NameConstant = "Name";

        public const string IsEnabledToUserConstant = "IsEnabledToUser";
        public const string UserPendingConstant = "UserPending";

        public const string IsEnabledGloballyConstant = "IsEnabledGlobally";
        public const string GlobalPendingConstant = "GlobalPending";

        public const string InUseByCurrentUserConstant = "InUseByCurrentUser";
        public const string PercentLoadedConstant = "PercentLoaded";

        private string _groupId;
        private string _versionId;
        private string _description;

        public string RawPolicyString { get; set; }
        
        public string Name { get; private set; }
        /// <summary>
        /// Puts back the prefix that the constructor and parser remove, so a name of "Sales" gives
        /// "XD-Sales".
        /// </summary>
        public string VdaName { get { return Prefix + Name; } }

        public static string Prefix { get { return "XD-"; } }

        public List<AppVApplication> Packages { get; private set; }
    
        public string GroupId
        {
            // A stored value, even an empty string, takes precedence; only null falls through to
            // the metadata lookup.
            get { return _groupId ?? GetMetaValue(IsolationGroup.GroupIdConstant); }
            set { _groupId = value; }
        }

        public string VersionId
        {
            get { return _versionId ?? GetMetaValue(IsolationGroup.VersionIdConstant); }
            set { _versionId = value; }
        }

        public string Description
        {
            get { return _description ?? GetMetaValue("desciption"); }
            set { _description = value; }
        }

        public IsolationGroup(string rawPolicy) : this(rawPolicy, null)
        {
        }

        /// <summary>
        /// A non-empty name argument overrides the name parsed from the policy, after the prefix is
        /// removed from it.
        /// </summary>
        public IsolationGroup(string rawPolicy, string name)
        {
            InitializeIsolationGroup(rawPolicy);
            if (!string.IsNullOrEmpty(name))
                Name = name.Replace(Prefix, string.Empty);
        }


        /// <summary>
        /// Adds the package only if an equal one is not already in the list.
        /// </summary>
        public void AddPackage(AppVApplication appVApplication)
        {
            if (!Packages.Contains(appVApplication))
                Packages.Add(appVApplication);
        }

        private void InitializeIsolationGroup(string isolatuionGroupPolicyFromRegistry)
        {
            // The list is created before the empty check, so Packages is never null after
            // construction.
            Packages = new List<AppVApplication>();

            if (string.IsNullOrEmpty(isolatuionGroupPolicyFromRegistry)) return;

            // Everything after the first "|" is ignored when parsing, but it is kept in
            // RawPolicyString.
            var rawPolicy = isolatuionGroupPolicyFromRegistry.Split('|')[0];

            var aspects = rawPolicy.Split(';');

            RawPolicyString = isolatuionGroupPolicyFromRegistry;

            // Expects at least three ";" fields, for example "id;XD-Sales;desc|..." gives "id",
            // "Sales" and "desc"; fewer fields throw.
            GroupId = aspects[0];
            Name = aspects[1].Replace(Prefix, string.Empty);
            Description = aspects[2];
        }
    }
}
