/*
 * Builds or removes the service's on-disk app cache. BuildTheCache reads the icon resolution from
 * appSettings and the blocked-app filter from the AppsToBlockSection configuration section into an
 * AppsToBlockAtEnumeration. It then passes that filter to Enumerate.SavePackagesAndTheirIcons,
 * timing and tracing the whole run. Configuration errors are traced and caught, so enumeration
 * still runs with whatever filter was built. DeleteTheCache removes the Cache folder under the
 * application base directory.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Configuration;
using System.IO;
using UWACacheGeneratorHelper;
using UWACacheService.CdfModules;

namespace UWACacheService
{
    internal class CacheTool
    {
        private CacheTool()
        {
        }

        public static void DeleteTheCache()
        {
            // The cache that 015's CacheWorker writes beside the service: Cache\Details and Cache\Icons.
            string cacheFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");
            // Checking first avoids the DirectoryNotFoundException that Directory.Delete throws
            // for a missing folder; true also deletes the subfolders and their files.
            if (Directory.Exists(cacheFolder))
                Directory.Delete(cacheFolder, true);
        }

        /// <summary>
        /// Builds the cache afresh, filtering out anything defined in the Cache tool configuration section as being disallowed apps
        /// </summary>
        /// <param name="forceOverwrite">
        /// Whether to be force overwrite the images that are allow and set in the cache
        /// </param>
        public static void BuildTheCache(bool forceOverwrite)
        {
            var stopWatch = new Stopwatch();

            UWATracer.Cdf.TraceMsg("BuildTheCache: - Started");
            stopWatch.Start();

            // Starts with the filter's own defaults; the configuration below can only change its
            // field name and case sensitivity, and add app names.
            var appsToBlock = new AppsToBlockAtEnumeration();

            int iconResolutionToSave = 256; // Default
            try
            {
                // A missing setting (null) or non-numeric text makes int.Parse throw, and the
                // catch keeps 256; for example "128" gives 128. Invariant culture keeps parsing
                // independent of regional settings.
                iconResolutionToSave = int.Parse(ConfigurationManager.AppSettings["IconDesiredResolution"],
                                                    CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                UWATracer.Cdf.TraceMsg("Exception {0}. Will use value 256 as default.", ex.ToString());
            }
            UWATracer.Cdf.TraceMsg("Resolution of Icons to Read: {0}",
                           iconResolutionToSave);

            // Check if there are are apps to block
            try
            {
                var appsToBlockSection =
                    ConfigurationManager.GetSection("AppsToBlockSection") as UWACacheToolConfigSection;
                if (appsToBlockSection == null)
                    UWATracer.Cdf.TraceMsg("AppsToBlockSection is null");

                var fieldNameForFiltering = appsToBlockSection.JsonFieldName;
                UWATracer.Cdf.TraceMsg("The value of FieldName for filtering: {0}",
                               fieldNameForFiltering);
                // An empty field name keeps the filter's existing default instead of replacing it.
                if (fieldNameForFiltering.Length > 0)
                    appsToBlock.JsonFieldName = fieldNameForFiltering;

                UWATracer.Cdf.TraceMsg("The value of DoCaseSensitiveCheck for filtering:  {0}",
                               appsToBlockSection.DoCaseSensitiveCheck);
                appsToBlock.DoCaseSensitiveCheck = appsToBlockSection.DoCaseSensitiveCheck;

                // If an exception occurs part-way through this loop, the names already added stay
                // in the filter.
                foreach (AppConfigElement app in appsToBlockSection.AppsToBlock)
                {
                    UWATracer.Cdf.TraceMsg("The value of App: {0}", app.AppName);
                    appsToBlock.Add(app.AppName);
                }
            }
            catch (Exception ex)
            {
                UWATracer.Cdf.TraceMsg(
                    "Exception in reading AppsToBlock Section {0}. Will enumerate apps based on filter set so far. {0}",
                    ex.ToString());
            }

            UWATracer.Cdf.TraceMsg("Now beginning to cache applications...");
            // true comes from CreateCache and false from UpdateCacheWithoutOverwrite.
            Enumerate.SavePackagesAndTheirIcons(appsToBlock, forceOverwrite);

            stopWatch.Stop();
            UWATracer.Cdf.TraceMsg("BuildTheCache: - End. Total Time (ms): {0}",
                           stopWatch.Elapsed.TotalMilliseconds.ToString(CultureInfo.InvariantCulture));
        }
    }
}
