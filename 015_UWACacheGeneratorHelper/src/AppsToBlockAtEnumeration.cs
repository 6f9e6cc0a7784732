/*
 * Decides whether a package should be hidden, using one configured package field and a set of
 * blocked values for that field. Callers set JsonFieldName and DoCaseSensitiveCheck, then call Add
 * for each value to block. ShouldAppBeBlocked reads the named field from a package and looks its
 * value up in the set. When matching ignores case, values are stored upper-cased by Add and
 * upper-cased again at lookup, so DoCaseSensitiveCheck has to be set before any Add.
 */
using Obrotro.PackageInterface;
using System;
using System.Collections.Generic;
using System.Globalization;
using UWACacheGeneratorHelper.CdfModules;

namespace UWACacheGeneratorHelper
{
    public class AppsToBlockAtEnumeration
    {
        #region [Initialization]
        /// <summary>
        /// Starts with an empty field name, which makes AreThereAppsToBlock return false until a
        /// name is set.
        /// </summary>
        public AppsToBlockAtEnumeration()
        {
            JsonFieldName = "";
            DoCaseSensitiveCheck = true;
            AppsToBlock = new HashSet<string>();
        }
        #endregion

        #region [Public Attributes]
        /// <summary>
        /// Name of the package property to match on, compared to the property names without regard
        /// to case, so "displayname" selects DisplayName.
        /// </summary>
        public string JsonFieldName;
        /// <summary>
        /// Changing this after values were added leaves the stored entries in their old form, so
        /// later lookups can miss them.
        /// </summary>
        public bool DoCaseSensitiveCheck;
        #endregion

        #region [Public Functions]
        public bool AreThereAppsToBlock()
        {
            // With no field name or no values there is nothing to match, so blocking is off.
            if (JsonFieldName.Length == 0 || AppsToBlock == null || AppsToBlock.Count == 0)
                return false;

            return true;
        }

        public bool ShouldAppBeBlocked(ObrotroUWAPackage p)
        {
            // No information is configured to map an app to be blocked.
            if (!AreThereAppsToBlock())
                return false;

            string appFieldContent;

            // Eight property names are accepted; any other name falls through to the
            // trace-and-return-false branch.
            if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.FullPackageName), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.FullPackageName;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.UserAppModelId), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.UserAppModelId;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.DisplayName), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.DisplayName;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.Id), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.Id;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.CmdLine), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.CmdLine;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.Description), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.Description;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.InstalledLocation), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.InstalledLocation;
            else if (string.Compare(JsonFieldName, nameof(ObrotroUWAPackage.ModuleName), true, CultureInfo.InvariantCulture) == 0)
                appFieldContent = p.ModuleName;
            else
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg(String.Format("UWACacheGeneratorHelper.ShouldAppBeBlocked - Field {0} based filtering not found or allowed.", JsonFieldName));
                return false;
            }

            // With case ignored, "MyApp" added earlier is stored as "MYAPP", and a package value
            // "myapp" is upper-cased to "MYAPP" before lookup, so it matches.
            if (DoCaseSensitiveCheck == true)
                return AppsToBlock.Contains(appFieldContent);
            else
                return AppsToBlock.Contains(appFieldContent.ToUpper());
        }

        /// <summary>
        /// A value that is already present is stored only once.
        /// </summary>
        public void Add(string FieldContent)
        {
            if (DoCaseSensitiveCheck == true)
            {
                if (!AppsToBlock.Contains(FieldContent))
                    AppsToBlock.Add(FieldContent);
            }
            else
            {
                // Upper-cases the value so that it matches the upper-cased lookup in
                // ShouldAppBeBlocked.
                if (!AppsToBlock.Contains(FieldContent.ToUpper()))
                    AppsToBlock.Add(FieldContent.ToUpper());
            }
        }
        #endregion

        #region [Internal Variables]
        private HashSet<string> AppsToBlock;
        #endregion
    }
}
