/*
 * Writes package details and icons as files in a cache folder under the application's base
 * directory. The constructor creates Cache, Cache/Icons and Cache/Details when they are missing.
 * Details are serialized to JSON and named by FullPackageName plus ".json". Icons are named by
 * UserAppModelId plus ".ico". Unless forceOverwrite is set, an existing file is kept and the write
 * is skipped.
 */
using Obrotro.PackageInterface;
using Newtonsoft.Json;
using System;
using System.IO;
using UWACacheGeneratorHelper.CdfModules;

namespace UWACacheGeneratorHelper
{
    internal class CacheWorker
    {
        #region [Constants]
        private const string DETAIL_SUFFIX = ".json";
        private const string ICON_SUFFIX = ".ico";
        #endregion

        #region [Public Attributes]
        /// <summary>
        /// Each of these paths is rebuilt on every access from the base directory, so
        /// CACHE_ICONS_FOLDER becomes, for example, &lt;base&gt;/Cache/Icons.
        /// </summary>
        public string CACHE_FOLDER
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache"); }
        }

        public string CACHE_ICONS_FOLDER
        {
            get { return Path.Combine(CACHE_FOLDER, "Icons"); }
        }

        public string CACHE_DETAILS_FOLDER
        {
            get { return Path.Combine(CACHE_FOLDER, "Details"); }
        }
        #endregion

        #region [Public Functions]
        /// <summary>
        /// The parent folder is created first, but CreateDirectory would also create missing
        /// parents for the subfolders.
        /// </summary>
        public CacheWorker()
        {
            if (!Directory.Exists(CACHE_FOLDER))
                Directory.CreateDirectory(CACHE_FOLDER);

            if (!Directory.Exists(CACHE_ICONS_FOLDER))
                Directory.CreateDirectory(CACHE_ICONS_FOLDER);

            if (!Directory.Exists(CACHE_DETAILS_FOLDER))
                Directory.CreateDirectory(CACHE_DETAILS_FOLDER);
        }

        /// <summary>
        /// Write the ObrotroUWAPackage object to cache.
        /// </summary>
        /// <param name="package">The ObrotroUWAPackage object need to write into cache.</param>
        /// <param name="forceOverwrite">Overwrite the cache no matter if it exists already or not.</param>
        public void SaveAppxDetailsToCache(ObrotroUWAPackage package, bool forceOverwrite)
        {
            if (package == null)
                return;

            UWACacheGeneratorTracer.Cdf.TraceMsg("Writing {0} to cache...", package.FullPackageName);

            // The trace above runs even when the write is skipped, so "Writing ..." can appear for
            // a package that is already cached.
            if (!forceOverwrite && AppxDetailsExistsInCache(package.FullPackageName))
                return;

            string appxDetailJsonStr = JsonConvert.SerializeObject(package);

            // A package whose FullPackageName is "Foo_1.0" is written to
            // Cache/Details/Foo_1.0.json, replacing any earlier file.
            File.WriteAllText(Path.Combine(CACHE_DETAILS_FOLDER, package.FullPackageName + DETAIL_SUFFIX), appxDetailJsonStr);
        }

        /// <summary>
        /// Save the iconByteArray to cache.
        /// </summary>
        public void SaveAppxIconToCache(ObrotroUWAPackage package, byte[] iconByteArray, bool forceOverwrite)
        {
            // The cache is checked before the null check below, so an icon that is already cached
            // is kept even when no new bytes are given.
            if (!forceOverwrite)
            {
                if (AppxIconExistsInCache(package.UserAppModelId))
                {
                    UWACacheGeneratorTracer.Cdf.TraceMsg("Icon for {0} is already in cache, move ahead ...", package.UserAppModelId);
                    return;
                }
                else
                {
                    UWACacheGeneratorTracer.Cdf.TraceMsg("Icon for {0} is not in cache, get that ...", package.UserAppModelId);
                }
            }

            // Without bytes there is nothing to write, and no file is created.
            if (iconByteArray == null)
            {
                UWACacheGeneratorTracer.Cdf.TraceMsg("{0}'s iconByteArray is NULL.", package.UserAppModelId);
                return;
            }

            UWACacheGeneratorTracer.Cdf.TraceMsg("Writing {0}'s icon to cache...", package.UserAppModelId);
            
            // The icon is keyed by UserAppModelId rather than FullPackageName, so packages that
            // share a UserAppModelId share one icon file.
            File.WriteAllBytes(Path.Combine(CACHE_ICONS_FOLDER, package.UserAppModelId + ICON_SUFFIX), iconByteArray);
        }
        #endregion

        #region [Private Functions]
        /// <summary>
        /// Builds the same path as SaveAppxDetailsToCache, so the existence check and the write
        /// always refer to one file.
        /// </summary>
        private bool AppxDetailsExistsInCache(string fullPackageName)
        {
            return File.Exists(Path.Combine(CACHE_DETAILS_FOLDER, fullPackageName + DETAIL_SUFFIX));
        }

        private bool AppxIconExistsInCache(string identifier)
        {
            return File.Exists(Path.Combine(CACHE_ICONS_FOLDER, identifier + ICON_SUFFIX));
        }
        #endregion
    }
}
