/*
 * Scans the installed Windows app packages and turns each eligible one into an ObrotroUWAPackage
 * record plus a multi-size .ico image, and keeps a folder of per-package JSON cache files in step
 * with what is installed. SavePackagesAndTheirIcons drives the process: for each package it calls
 * ExtractPackage, which reads AppxManifest.xml and asks GetIconByteArrayAndLogoNameFor to build
 * the icon. That helper gathers the PNG variants of the Square44x44Logo, picks or scales one image
 * for each target width, and packs them with ConvertToOneIcon. Cached JSON versions are read back
 * with getWinPkgVersionFromJsonFile so that unchanged packages are skipped. At the end, JSON files
 * that were not matched during the run are deleted.
 */
using Obrotro.Diagnostics;
using Obrotro.PackageInterface;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Text;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

using UWACacheGeneratorHelper.CdfModules;

namespace UWACacheGeneratorHelper
{
    /// <summary>
    /// Stateless static helpers; all shared data moves through parameters, out parameters and the
    /// cache files on disk.
    /// </summary>
    public class Enumerate
    {
        const string InvalidXmlCharacters = "";
        const string DisallowedCharacters = "/;:#.*?=<>|[]()\"'";
        const string InvalidCharacters = "";
        const string PathSeparators = "\\";
        const string InvalidNameCharacters = @"";

        /// <summary>
        /// Pairs one extracted package record with its combined ICO bytes and a PNG slot;
        /// FindPackagesAndTheirIcons produces a list of these.
        /// </summary>
        public class PackageAndIcon
        {
            public ObrotroUWAPackage m_pkg;
            public byte[] m_icon;
            public byte[] m_square44x44Png;
            public PackageAndIcon() { }
        };

        /// <summary>
        /// One slot of the width-indexed table built in GetIconByteArrayAndLogoNameFor; a slot
        /// counts as filled only when m_pngContent is not null.
        /// </summary>
        public class PngIconsForApp
        {
            public string fileName;
            public byte[] m_pngContent;
            /// <summary>
            /// Target widths (16, 24, 32, 48, 96, 256) that this slot's image has been chosen to
            /// supply, either as it is or after scaling.
            /// </summary>
            public List<int> IconToUseForWidth;
            public PngIconsForApp()
            {
                fileName = String.Empty;
                m_pngContent = null;
                IconToUseForWidth = new List<int>();
            }
        }

        /// <summary>
        /// Builds the package record from the package identity and its manifest, and returns icon
        /// bytes through the_icon. Every manifest or icon failure is logged and absorbed, so the
        /// record falls back to the defaults set below. The method returns true whenever it
        /// returns.
        /// </summary>
        public static Boolean ExtractPackage(Windows.ApplicationModel.Package winPackage, out ObrotroUWAPackage citPackage, out byte[] the_icon, out byte[] the_png)
        {
            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - Enter: {0}", winPackage.Id.Name);
            // Defaults used when the manifest is missing or lacks a value: the display name is the
            // package name, and the other strings are empty.
            string displayName = winPackage.Id.Name;
            string description = string.Empty;
            string familyName = winPackage.Id.FamilyName;
            string appId = string.Empty;
            string module = string.Empty;
            string Square44x44LogoName = string.Empty;
            the_icon = null;
            the_png = null;

            string appInstalledLocationPath = string.Empty;
            try
            {
                if (winPackage.InstalledLocation != null)
                {
                    // Reading InstalledLocation can throw for some packages, so it is guarded; on
                    // failure the path stays empty and the manifest lookup below simply finds no
                    // file.
                    appInstalledLocationPath = (winPackage.InstalledLocation.Path ?? string.Empty);
                }
            }
            catch (Exception)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - appInstalledLocationPath is null.");
            }
            string appManifestPath = string.Format(@"{0}\AppxManifest.xml", appInstalledLocationPath);

            try
            {
                if (File.Exists(appManifestPath))
                {
                    var docUWAManifest = System.Xml.Linq.XDocument.Load(appManifestPath);
                    if (docUWAManifest != null)
                    {
                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - manifest {0}", appManifestPath);
                        // The root element's namespace is reused so the Application lookup matches
                        // whatever schema namespace the manifest declares.
                        System.Xml.Linq.XNamespace ns = docUWAManifest.Root.Name.Namespace;
                        var DescendantsApplication = docUWAManifest.Root.Descendants(ns + "Application");
                        if (DescendantsApplication != null)
                        {
                            // With several Application elements, the Id comes from the first one
                            // that has an Id attribute, and Executable is chosen the same way.
                            var AppId = DescendantsApplication.Attributes("Id").FirstOrDefault();
                            if (AppId != null)
                            {
                                appId = AppId.Value;
                                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - appId {0}", appId);
                            }
                            else
                            {
                                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - appId NULL");
                            }
                            var Executable = DescendantsApplication.Attributes("Executable").FirstOrDefault();
                            if (Executable != null)
                            {
                                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - appModuleName {0}", Executable.Value);
                            }
                            // Without an Executable attribute the module name stays empty, which
                            // changes the display-name fallback below.
                            module = Executable != null ? Executable.Value : module;
                            var DescendantsVisualElements = DescendantsApplication.Descendants();
                            if (DescendantsVisualElements == null)
                            {
                                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - appDescendants null");
                            }
                            else
                            {
                                // Filters on the local name only, so a VisualElements element is
                                // found whatever namespace prefix it uses under any Application
                                // element.
                                var visualElements = from x in DescendantsVisualElements
                                                     where x.Name.LocalName.Equals("VisualElements")
                                                     select x;
                                if (visualElements == null)
                                {
                                    UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - visual elements null");
                                }
                                else
                                {
                                    // Square44x44Logo, DisplayName and Description are each taken
                                    // from the first VisualElements element that carries that
                                    // attribute.
                                    var application = visualElements.Attributes("Square44x44Logo").FirstOrDefault();
                                    // The logo name from the manifest is kept even when no icon
                                    // could be built; the_icon is left null in that case.
                                    Square44x44LogoName = GetIconByteArrayAndLogoNameFor(appInstalledLocationPath, application, out the_icon, out the_png);

                                    var dispName = visualElements.Attributes("DisplayName").FirstOrDefault();
                                    if (dispName != null)
                                    {
                                        displayName = dispName.Value;
                                        // A localized ms-resource: name is not resolved. It is
                                        // replaced by the module name minus a trailing .exe (for
                                        // example "App.exe" becomes "App"), or by
                                        // "familyName_appId" when there is no module.
                                        if (displayName.IndexOf("ms-resource:") == 0)
                                        {
                                            // just substitute a name for now
                                            // a more processing option is available here
                                            // https://docs.microsoft.com/en-us/windows/uwp/app-resources/load-resources-without-qualifiers
                                            if (string.IsNullOrEmpty(module))
                                            {
                                                displayName = string.Format("{0}_{1}", familyName, appId);
                                            }
                                            else
                                            {
                                                displayName = module;
                                                if (displayName.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                                                    displayName = displayName.Substring(0, displayName.Length - 4);
                                            }
                                        }
                                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - DisplayName : {0}", displayName);
                                    }
                                    else
                                    {
                                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage displayName null");
                                    }
                                    var desc = visualElements.Attributes("Description").FirstOrDefault();
                                    if (desc != null)
                                    {
                                        description = desc.Value;
                                        // Localized descriptions are dropped to an empty string
                                        // rather than stored as a resource reference.
                                        if (description.IndexOf("ms-resource:") == 0)
                                        {
                                            description = string.Empty;
                                        }
                                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - Description : {0}", description);
                                    }
                                    else
                                    {
                                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage displayName null");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception partway through parsing keeps whatever values were already read and
                // leaves the rest at their defaults.
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - Exception {0}", e.ToString());
            }
            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - UserAppModelId {0}!{1}", familyName, appId);
            // Formatted as Major.Minor.Revision.Build, the same order used when cached versions
            // are compared, so an unchanged package produces an identical string.
            string windowsPkgVersion = string.Format("{0}.{1}.{2}.{3}", winPackage.Id.Version.Major, winPackage.Id.Version.Minor, winPackage.Id.Version.Revision, winPackage.Id.Version.Build);
            StringBuilder sb = new StringBuilder(displayName);
            var invalidChars = InvalidNameCharacters;
            foreach (var c in invalidChars)
            {
                sb.Replace(c, '_');
            }
            displayName = sb.ToString();
            // UserAppModelId has the form "familyName!appId", for example "Contoso.App_abc!App";
            // when no Id was found it ends in a bare "!".
            citPackage = new ObrotroUWAPackage()
            {
                ObrotroUWAVersion = "1",
                FullPackageName = winPackage.Id.FullName,
                UserAppModelId = string.Format("{0}!{1}", familyName, appId),
                DisplayName = displayName,
                Id = appId,
                CmdLine = string.Empty,
                Description = description,
                InstalledLocation = appInstalledLocationPath,
                ModuleName = module,
                Square44x44LogoName = Square44x44LogoName,
                windowsPkgVersion = windowsPkgVersion,
            };

            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ExtractPackage - End: {0}", winPackage.Id.Name);

            return true;
        }

        /// <summary>
        /// Refreshes the JSON cache folder from the installed packages. Matching packages are
        /// skipped, changed or new ones are extracted and saved with their icons, and JSON files
        /// that no package claimed are deleted. With forceOverwrite every eligible package is
        /// re-extracted and saved.
        /// </summary>
        public static void SavePackagesAndTheirIcons(AppsToBlockAtEnumeration appsToBlockSection, bool forceOverwrite)
        {
            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.Enumerate.SavePackagesAndTheirIcons - Enter");
            CacheWorker cacheWorker = new CacheWorker();
            // Starts with every JSON file already in the cache folder; each entry a package claims
            // is removed, and whatever remains at the end is deleted. Matching is
            // case-insensitive.
            HashSet<string> existingJsons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(cacheWorker.CACHE_DETAILS_FOLDER))
            {
                foreach (var current in Directory.EnumerateFiles(cacheWorker.CACHE_DETAILS_FOLDER, "*.json", SearchOption.TopDirectoryOnly))
                {
                    existingJsons.Add(current);
                }
            }

            int totalPackagesCount = 0;
            try
            {
                PackageManager packageManager = new PackageManager();
                var packages = packageManager.FindPackages();
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.Enumerate.SavePackagesAndTheirIcons - packages null: {0}, packages count: {1}", packages != null, packages.Count());

                var winPackages = packages.ToList();
                Dictionary<string, int> pkgNames = new Dictionary<string, int>();
                // Walks backwards so RemoveAt does not shift unvisited indexes. For packages
                // sharing an Id.Name, only the one with the highest index in the FindPackages
                // order is kept.
                for (int i = winPackages.Count()-1; i >= 0; i--)
                {
                    if (pkgNames.ContainsKey(winPackages[i].Id.Name))
                    {
                        winPackages.RemoveAt(i);
                        continue;
                    }
                    pkgNames.Add(winPackages[i].Id.Name, 1);
                }

                foreach (var applicationPackage in winPackages)
                {
                    // Framework, development-mode and resource packages are not cached, so an old
                    // JSON file for one of them stays in existingJsons and is deleted.
                    if (applicationPackage.IsFramework == true || applicationPackage.IsDevelopmentMode == true || applicationPackage.IsResourcePackage == true)
                    {
                        continue;
                    }

                    string appInstalledLocationPath = string.Empty;
                    try
                    {
                        if (applicationPackage.InstalledLocation != null)
                        {
                            appInstalledLocationPath = (applicationPackage.InstalledLocation.Path ?? string.Empty);
                        }
                    }
                    catch (Exception e)
                    {
                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.SavePackagesAndTheirIcons - appInstalledLocationPath throws exception. {0}", e.ToString());
                    }
                    // Packages without a readable install location are skipped, and their existing
                    // JSON, if any, is deleted as well.
                    if (appInstalledLocationPath == string.Empty)
                    {
                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.SavePackagesAndTheirIcons - appInstalledLocationPath null, moving to next package.");
                        continue;
                    }

                    // This check ensures that we are not duplicating any existing cache file
                    string jsonFileName = Path.Combine(cacheWorker.CACHE_DETAILS_FOLDER, applicationPackage.Id.FullName + ".json");
                    // A cache hit needs the file to exist and its stored version to equal the
                    // current one. A missing or unreadable version comes back empty and forces
                    // re-extraction.
                    if (!forceOverwrite && File.Exists(jsonFileName))
                    {
                        var winPkgVersion = getWinPkgVersionFromJsonFile(jsonFileName);
                        if (winPkgVersion != string.Empty)
                        {
                            string currVersion = string.Format("{0}.{1}.{2}.{3}", applicationPackage.Id.Version.Major, applicationPackage.Id.Version.Minor, applicationPackage.Id.Version.Revision, applicationPackage.Id.Version.Build);
                            if (string.Compare(winPkgVersion, currVersion, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // Claiming the file keeps it out of the deletion pass while
                                // leaving it untouched.
                                if (existingJsons.Contains(jsonFileName.ToUpper()))
                                {
                                    existingJsons.Remove(jsonFileName.ToUpper());
                                }
                                continue;
                            }
                        }
                    }

                    ExtractPackage(applicationPackage, out ObrotroUWAPackage obrotroPkg, out byte[] the_icon, out byte[] the_png);
                    // A blocked package is not saved and its JSON is not claimed, so a file
                    // written for it earlier is deleted at the end.
                    if (appsToBlockSection != null && appsToBlockSection.ShouldAppBeBlocked(obrotroPkg))
                    {
                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.SavePackagesAndTheirIcons Package {0} - Blocked.", obrotroPkg.FullPackageName);
                        continue;
                    }
                    UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.SavePackagesAndTheirIcons - ObrotroUWAVersion: {0} \nCommand Line: {1} \nDescription: {2} \nDisplay Name: {3} \nFull Package Name: {4} \nId: {5} \nInstalled Location: {6} \nUserAppModelId: {7} \nSquare44xLogo: {8} \nWindowsPkgVersion: {9}", obrotroPkg.ObrotroUWAVersion, obrotroPkg.CmdLine, obrotroPkg.Description, obrotroPkg.DisplayName, obrotroPkg.FullPackageName, obrotroPkg.Id, obrotroPkg.InstalledLocation, obrotroPkg.UserAppModelId, obrotroPkg.Square44x44LogoName, obrotroPkg.windowsPkgVersion);
                    // Details are saved first, then the file is claimed, then the icon is saved.
                    // If the icon save throws, the JSON has already been written and claimed.
                    cacheWorker.SaveAppxDetailsToCache(obrotroPkg, forceOverwrite);
                    if (existingJsons.Contains(jsonFileName.ToUpper()))
                    {
                        existingJsons.Remove(jsonFileName.ToUpper());
                    }

                    cacheWorker.SaveAppxIconToCache(obrotroPkg, the_icon, forceOverwrite);
                    totalPackagesCount++;
                }
            }
            catch (Exception e)
            {
                UWACacheGeneratorTracer.Cdf.TraceErr("UWACacheGeneratorHelper.SavePackagesAndTheirIcons - Error! {0}", e.ToString());
            }

            // Runs even after an exception aborted the package loop, so JSON files of packages not
            // yet reached are deleted too. Delete failures are ignored one file at a time.
            foreach (var jsonPath in existingJsons)
            {
                try
                {
                    File.Delete(jsonPath);
                }
                catch (Exception)
                { }
            }

            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.SavePackagesAndTheirIcons - End, Found: {0} packages", totalPackagesCount);

        }

        /// <summary>
        /// Returns the windowsPkgVersion stored in a cache file, or an empty string if the file
        /// cannot be read or parsed. A file that holds JSON null throws inside the try and also
        /// gives empty. A missing property gives null, which never compares equal to a real
        /// version, so the package is treated as changed.
        /// </summary>
        private static string getWinPkgVersionFromJsonFile(string jsonFileName)
        {
            string pkgVersion = string.Empty;
            try
            {
                var pkg = JsonConvert.DeserializeObject<ObrotroUWAPackage>(System.IO.File.ReadAllText(jsonFileName));
                pkgVersion = pkg.windowsPkgVersion;
            }
            catch(Exception e)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.FindPackages getWinPkgVersionFromJsonFile - Error! {0}", e.ToString());
            }
            return pkgVersion;
        }

        /// <summary>
        /// Same filtering and extraction as SavePackagesAndTheirIcons, but the results are returned
        /// in memory instead of saved. Duplicates are not removed and no files are deleted.
        /// Packages whose JSON in the_jsonFolder already has the current version are left out. An
        /// exception stops the scan and returns the packages gathered so far.
        /// </summary>
        private static IEnumerable<PackageAndIcon> FindPackagesAndTheirIcons(AppsToBlockAtEnumeration appsToBlockSection, string the_jsonFolder)
        {
            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.FindPackagesAndTheirIcons - Enter");
            List<PackageAndIcon> pkgIconList = new List<PackageAndIcon>();
            try
            {
                PackageManager packageManager = new PackageManager();
                var packages = packageManager.FindPackages();
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.FindPackagesAndTheirIcons - packages null: {0}, packages count: {1}", packages != null, packages.Count());

                foreach (Windows.ApplicationModel.Package x in packages)
                {
                    if (x.IsFramework == true || x.IsDevelopmentMode == true || x.IsResourcePackage == true)
                    {
                        continue;
                    }

                    if (x.InstalledLocation == null || x.InstalledLocation.Path == null || x.InstalledLocation.Path == string.Empty)
                    {
                        continue;
                    }

                    // Passing an empty folder disables the cached-version check, so every eligible
                    // package is extracted.
                    if (the_jsonFolder != string.Empty)
                    {
                        string jsonFileName = Path.Combine(the_jsonFolder, x.Id.FullName + ".json");
                        if(System.IO.File.Exists(jsonFileName))
                        {
                            var winPkgVersion = getWinPkgVersionFromJsonFile(jsonFileName);

                            if (winPkgVersion != string.Empty)
                            {
                                string currVersion = string.Format("{0}.{1}.{2}.{3}", x.Id.Version.Major, x.Id.Version.Minor, x.Id.Version.Revision, x.Id.Version.Build);
                                if (string.Compare(winPkgVersion, currVersion, StringComparison.InvariantCultureIgnoreCase) == 0)
                                {
                                    continue;
                                }
                            }
                        }
                    }

                    ExtractPackage(x, out ObrotroUWAPackage pkg, out byte[] the_icon, out byte[] the_png);
                    if (appsToBlockSection != null && appsToBlockSection.ShouldAppBeBlocked(pkg))
                    {
                        UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.FindPackagesAndTheirIcons Package {0} - Blocked.", pkg.FullPackageName);
                        continue;
                    }

                    PackageAndIcon pkgIcon = new PackageAndIcon()
                    {
                        m_pkg = pkg,
                        m_icon = the_icon,
                        m_square44x44Png = the_png
                    };
                    pkgIconList.Add(pkgIcon);
                }
            }
            catch (Exception e)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.FindPackagesAndTheirIcons Error! {0}", e.ToString());
            }
            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.FindPackagesAndTheirIcons - End, Found: {0} packages", pkgIconList.Count());

            return pkgIconList;
        }

        /// <summary>
        /// Chooses between two files of the same pixel width by their resource-qualifier names. A
        /// targetsize- file beats one without it, and an altform-unplated targetsize- file beats a
        /// plated one. For example, an existing "Logo.scale-100.png" is replaced by
        /// "Logo.targetsize-44_altform-unplated.png". An existing
        /// "Logo.targetsize-44_altform-unplated.png" is kept when "Logo.targetsize-44.png" arrives.
        /// </summary>
        private static bool ShouldWeCopyNewImageToCurrentIndex(string the_fileNameExisting, string the_newFileName)
        {
            bool currentTargetSized = (the_fileNameExisting.IndexOf("targetsize-", StringComparison.InvariantCultureIgnoreCase) != -1);
            bool currentPlated = (the_fileNameExisting.IndexOf("altform-unplated", StringComparison.InvariantCultureIgnoreCase) != -1);
            bool newTargetSized = (the_newFileName.IndexOf("targetsize-", StringComparison.InvariantCultureIgnoreCase) != -1);
            bool newPlated = (the_newFileName.IndexOf("altform-unplated", StringComparison.InvariantCultureIgnoreCase) != -1);

            if ((!currentTargetSized && newTargetSized) ||
                (!currentPlated && newTargetSized && newPlated) ||
                (newPlated && !currentTargetSized && !currentPlated))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the combined icon for a Square44x44Logo path taken relative to the install
        /// folder, and returns the logo name unchanged. the_icon is filled only when at least one
        /// usable image was packed.
        /// </summary>
        private static string GetIconByteArrayAndLogoNameFor(string the_appInstalledLocationPath, System.Xml.Linq.XAttribute attribute, out byte[] the_icon, out byte[] the_png)
        {
            the_icon = null;
            the_png = null;

            if (attribute == null || the_appInstalledLocationPath == null || the_appInstalledLocationPath.Length == 0)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.GetIconByteArrayAndLogoNameFor - Square44x44Logo Name : null");
                return string.Empty;
            }

            string iconLogoName = attribute.Value;
            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.GetIconByteArrayAndLogoNameFor - Square44x44Logo Name : {0}", iconLogoName);
            try
            {
                // For example, "Assets\Square44x44Logo.png" splits into extension ".png", the
                // folder "<install>\Assets" and the base name "Square44x44Logo".
                string fp = the_appInstalledLocationPath + "\\" + iconLogoName;
                string lExtn = Path.GetExtension(fp);
                string lPath = Path.GetDirectoryName(fp);
                string lActualName = Path.GetFileNameWithoutExtension(fp);
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.GetIconByteArrayAndLogoNameFor - Extn:{0}   Path:{1}  ActualName:{2}", lExtn, lPath, lActualName);

                if (!Directory.Exists(lPath))
                {
                    UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper- GetIconByteArrayAndLogoNameFor lPath directory doesn't exist.");
                    return iconLogoName;
                }
                // Search for png files withing current tree.
                string[] listFiles = Directory.GetFiles(lPath, string.Format("{0}*{1}", lActualName, lExtn), SearchOption.AllDirectories);
                if (listFiles.Count() > 0)
                {
                    UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper- GetIconByteArrayAndLogoNameFor Count:" + listFiles.Count());
                    // Index equals pixel width, so slots 0 through 256 cover every width accepted
                    // below.
                    PngIconsForApp[] dataCache = new PngIconsForApp[256 + 1];
                    for (int i = 0; i < dataCache.Length; i++)
                    {
                        dataCache[i] = new PngIconsForApp();
                    }

                    foreach (var f in listFiles)
                    {
                        try
                        {
                            using (var pngFile = new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                var bm = new System.Windows.Media.Imaging.PngBitmapDecoder(pngFile, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                                int resolution = bm.Frames[0].PixelWidth;
                                // Images wider than 256 pixels are ignored, since 256 is the
                                // largest target width and the highest slot.
                                if (resolution > 256)
                                    continue;
                                // The first file seen for a width fills the slot, and later files
                                // of that width replace it only when
                                // ShouldWeCopyNewImageToCurrentIndex prefers them.
                                if (dataCache[resolution].m_pngContent == null)
                                {
                                    dataCache[resolution].fileName = f;
                                    dataCache[resolution].m_pngContent = System.IO.File.ReadAllBytes(f);
                                    continue;
                                }
                                if(ShouldWeCopyNewImageToCurrentIndex(dataCache[resolution].fileName, f))
                                {
                                    dataCache[resolution].fileName = f;
                                    dataCache[resolution].m_pngContent = System.IO.File.ReadAllBytes(f);
                                    continue;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A file that cannot be opened or decoded as PNG is skipped without
                            // affecting the others.
                            UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.GetIconByteArrayAndLogoNameFor Stream Read Exception : {0}", e.ToString());
                        }
                    }

                    // Each call assigns one target width to at most one slot, so after these six
                    // calls the icon holds at most six images.
                    FindAndMarkPositionForIconWithWidth(dataCache, 16);
                    FindAndMarkPositionForIconWithWidth(dataCache, 24);
                    FindAndMarkPositionForIconWithWidth(dataCache, 32);
                    FindAndMarkPositionForIconWithWidth(dataCache, 48);
                    FindAndMarkPositionForIconWithWidth(dataCache, 96);
                    FindAndMarkPositionForIconWithWidth(dataCache, 256);

                    List<byte[]> iconList = new List<byte[]>();

                    // Output order follows the source slot's width, and within a slot the order in
                    // which target widths were marked.
                    for (int i = 0; i < dataCache.Length; i++)
                    {
                        PngIconsForApp theEntry = dataCache[i];
                        if (theEntry.IconToUseForWidth.Count() == 0)
                            continue;

                        foreach (int theWidth in theEntry.IconToUseForWidth)
                        {
                            // When the slot's own width is the target, its bytes are used as they
                            // are, without re-encoding.
                            if (theWidth == i)
                            {
                                iconList.Add(theEntry.m_pngContent);
                                continue;
                            }
                            // Other targets are rescaled to the target width with the aspect ratio
                            // kept; a null result is dropped. An exception here ends the whole
                            // build through the outer catch, leaving the_icon null.
                            byte[] newIcon = ScalePNGImage(theEntry.m_pngContent, theWidth, true);
                            if (newIcon != null)
                            {
                                iconList.Add(newIcon);
                            }
                        }
                    }

                    // Save them all to an icon.
                    ConvertToOneIcon(iconList, out the_icon);
                }
                else
                {
                    UWACacheGeneratorTracer.Cdf.TraceMsg("Icon file not found in sub directories.");
                    return iconLogoName;
                }
            }
            catch (Exception e)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.GetIconByteArrayAndLogoNameFor Exception : {0}", e.ToString());
            }
            return iconLogoName;
        }

        /// <summary>
        /// Marks which filled slot will supply a given target width. The order is: an exact match;
        /// otherwise the smallest wider image up to 256, which is scaled down; otherwise, for
        /// targets of 32 or less only, the widest narrower image above 4, which is scaled up. For
        /// example, with only 20 and 44 filled, 16 maps to 20, 24 and 32 map to 44, and 48, 96 and
        /// 256 get nothing.
        /// </summary>
        private static void FindAndMarkPositionForIconWithWidth(PngIconsForApp[] the_dataCache, int WidthToAdjustFor)
        {
            if (the_dataCache[WidthToAdjustFor].m_pngContent != null)
            {
                the_dataCache[WidthToAdjustFor].IconToUseForWidth.Add(WidthToAdjustFor);
                return;
            }
            // Content not found. 256 is the maximum we look for.
            for (int i = WidthToAdjustFor; i <= 256; i++)
            {
                if (the_dataCache[i].m_pngContent != null)
                {
                    the_dataCache[i].IconToUseForWidth.Add(WidthToAdjustFor);
                    return;
                }
            }
            // We did not find an icon of this width or larger. we will use the highest smaller width icon available.
            // Limiting our upscale to 32.
            if (WidthToAdjustFor > 32)
            {
                return;
            }
            // Images of 4 pixels or narrower are never upscaled.
            for (int i = WidthToAdjustFor - 1; i > 4; i--)
            {
                if (the_dataCache[i].m_pngContent != null)
                {
                    the_dataCache[i].IconToUseForWidth.Add(WidthToAdjustFor);
                    return;
                }
            }
        }

        /// <summary>
        /// Decodes the first PNG frame and re-encodes it at the requested width. With
        /// preserveAspectRatio the height follows the frame's proportions; otherwise the output is
        /// square.
        /// </summary>
        private static byte[] ScalePNGImage(byte[] l_input, int toWidth, bool preserveAspectRatio)
        {
            BitmapFrame frame = new PngBitmapDecoder(new MemoryStream(l_input), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            if (frame == null)
            {
                // not a valid image.
                return null;
            }
            int lFixedHt;
            int lFixedWt;
            if (preserveAspectRatio)
            {
                lFixedWt = toWidth;
                // Integer truncation applies: a 100x50 frame scaled to width 24 gets height
                // (50/100)*24 = 12, and a 64x64 frame scaled to 16 gets 16.
                lFixedHt = (int)(frame.Height / frame.Width * toWidth);
            }
            else
            {
                lFixedHt = lFixedWt = toWidth;
            }
            // Scale factors are relative to pixel size, so a 64-pixel-wide frame scaled to 16 uses
            // a factor of 0.25.
            BitmapFrame newFrame = BitmapFrame.Create(new TransformedBitmap(frame, new ScaleTransform((double)lFixedWt / frame.PixelWidth, (double)lFixedHt / frame.PixelHeight, 0, 0)));
            byte[] newImage;
            if (newFrame != null)
            {
                using (MemoryStream mStream = new MemoryStream())
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(newFrame);
                    encoder.Save(mStream);
                    newImage = mStream.ToArray();
                }
            }
            else
            {
                return null;
            }
            return newImage;
        }

        /// <summary>
        /// This function takes a list of icons and writes them to a byte array. The content of the byte array
        /// can then be written to a .ico file with the proper header.
        /// </summary>
        public static bool ConvertToOneIcon(List<byte[]> the_iconsList, out byte[] outputICON)
        {
            outputICON = null;

            int N = 0;
            // A null or empty list produces no output and returns false.
            if (the_iconsList == null || (N = the_iconsList.Count()) == 0)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ConvertToOneIcon Icon List is empty. Nothing to write");
                return false;
            }

            try
            {
                using (var stream = new MemoryStream())
                {
                    var iconWriter = new BinaryWriter(stream);
                    if (stream != null && iconWriter != null)
                    {
                        // 0-1 reserved, 0
                        iconWriter.Write((byte)0);
                        iconWriter.Write((byte)0);

                        // 2-3 image type, icon = 1
                        iconWriter.Write((short)1);

                        // 4-5 number of images
                        iconWriter.Write((short)N);

                        // Header layout: 6 bytes, then one 16-byte directory entry per image, then
                        // the image data. The directory is first written as zeros and filled in as
                        // each image is appended.
                        var offset = new byte[N * 16];
                        iconWriter.Write(offset);

                        int index = 0;
                        // Image data starts right after the directory; for 3 images the first
                        // begins at 6 + 3*16 = 54.
                        int pictureOffset = 6 + N * 16;
                        foreach (var icon in the_iconsList)
                        {
                            using (var inputStream = new MemoryStream(icon))
                            {
                                // Each input is decoded and re-encoded as PNG, and the entry
                                // records the length of the re-encoded bytes, which are the bytes
                                // stored.
                                var decoder = BitmapDecoder.Create(inputStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                var frame = decoder.Frames[0];

                                using (var ms = new MemoryStream())
                                {
                                    var encoder = new PngBitmapEncoder();
                                    encoder.Frames.Add(frame);
                                    encoder.Save(ms);

                                    // Seeks back to this image's directory entry, writes it, then
                                    // jumps to the running data offset to append the image. The
                                    // entries are therefore complete even though the data is
                                    // written in a single forward pass.
                                    iconWriter.Seek(6 + index * 16, SeekOrigin.Begin);
                                    iconWriter.Write((byte)(frame.Width));
                                    iconWriter.Write((byte)(frame.Height));
                                    iconWriter.Write((byte)(0));  // number of colors in palette
                                    iconWriter.Write((byte)(0));  // reserved
                                    iconWriter.Write((short)(0));  // color plates
                                    iconWriter.Write((short)(32));   // color bits per pixel
                                    iconWriter.Write((int)ms.Length); // size of image in bytes
                                    iconWriter.Write(pictureOffset); // offset of picture

                                    iconWriter.Seek(pictureOffset, SeekOrigin.Begin);
                                    iconWriter.Write(ms.ToArray());
                                    // The next image's offset is advanced by this image's stored
                                    // length, so the images sit back to back with no padding.
                                    pictureOffset += (int)(ms.Length);

                                    index += 1;
                                }
                            }
                        }
                        iconWriter.Flush();
                        // The returned bytes are a complete ICO image: header, directory and PNG
                        // data. An exception for any one image discards the whole result and
                        // returns false.
                        outputICON = stream.ToArray();
                        return true;
                    }

                    UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ConvertToOneIcon Unable to open stream and create iconwriter.");
                    return false;
                }
            }
            catch (Exception e)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("UWACacheGeneratorHelper.ConvertToOneIcon Unable to save combined icon to stream; Exception: {0}", e.ToString());
                return false;
            }
        }
    }
}
