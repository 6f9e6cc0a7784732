/*
 * Holds one shortcut's settings, with null inputs turned into empty strings. Equality and the hash
 * both use only Target, IconPath, Arguments, WorkingDirectory and ApplicationId, so shortcuts that
 * differ only in File or ShowCommand count as equal and hash alike. ToString reports the values
 * for logging.
 */
using System;
using System.Globalization;

namespace Obrotro.VirtApp.Vda.Common
{
    public class Shortcut : IEquatable<Shortcut>
    {
        public string File { get; set; }
        public string Target { get; set; }
        public string IconPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string ShowCommand { get; set; }
        public string ApplicationId { get; set; }

        /// <summary>
        /// Replacing null with empty makes a null and an empty argument compare equal. Setters can
        /// still store null later.
        /// </summary>
        public Shortcut(string file, string target, string iconPath, string arguments, string workingDirectory, string showCommand, string applicationId)
        {
            File = file ?? string.Empty;
            Target = target ?? string.Empty;
            IconPath = iconPath ?? string.Empty;
            Arguments = arguments ?? string.Empty;
            WorkingDirectory = workingDirectory ?? string.Empty;
            ShowCommand = showCommand ?? string.Empty;
            ApplicationId = applicationId ?? string.Empty;
        }

        public override int GetHashCode()
        {
            {
                // Null checks stay because properties may be set to null after construction. The
                // multiply-by-397 then XOR chain mixes the same five fields that Equals compares,
                // keeping equal objects on equal hashes.
                int hashCode = (Target != null ? Target.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (IconPath != null ? IconPath.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Arguments != null ? Arguments.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (WorkingDirectory != null ? WorkingDirectory.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ApplicationId != null ? ApplicationId.GetHashCode() : 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, "File={0}, Target={1}, Arguments={2}, WorkingDir={3}, ShowCmd={4}, ApplicationId={5}",
                File, Target, Arguments, WorkingDirectory, ShowCommand, ApplicationId);
        }

        /// <summary>
        /// Explicit implementation, so it is reached through IEquatable&lt;Shortcut&gt;, as
        /// EqualityComparer&lt;Shortcut&gt;.Default does for HashSet and Dictionary. Comparisons
        /// are ordinal and case-sensitive.
        /// </summary>
        bool IEquatable<Shortcut>.Equals(Shortcut other)
        {
            return other != null && (
                string.Equals(this.Target, other.Target) &&
                string.Equals(this.IconPath, other.IconPath) &&
                string.Equals(this.Arguments, other.Arguments) &&
                string.Equals(this.WorkingDirectory, other.WorkingDirectory) &&
                string.Equals(this.ApplicationId, other.ApplicationId));
        }
    }
}
