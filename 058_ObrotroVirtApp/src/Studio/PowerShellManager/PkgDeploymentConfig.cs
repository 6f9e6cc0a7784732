/*
 * Wraps a deployment configuration XML stream in an XmlParser and answers per-application
 * questions about it: which application ids are enabled or disabled, each application's file type
 * associations, its command line arguments and its working directory. The constructor builds the
 * parser once and turns argument, XML and null-reference failures into InvalidConfigFileException,
 * so a bad stream reaches callers as one exception type. File type associations and command line
 * arguments are fetched from the parser on first request and kept in tables for later calls.
 * Enabled and disabled lists and working directories are asked of the parser on every call. Every
 * public member logs its entry and exit around the work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Reads the deployment configuration of a package
    /// </summary>
    public class PkgDeploymentConfig
    {
        /// <summary>
        /// Last array returned by GetDisabledAppIds, replaced from the parser on each call.
        /// </summary>
        private string[] m_disabledAppsList;
        private string[] m_enabledAppsList;
        private XmlParser m_xmlParser;
        /// <summary>
        /// Set once GetFta has loaded m_ftaTable, so later calls reuse that table even when the
        /// parser gave back null or an empty table.
        /// </summary>
        private bool m_bFtaList;
        /// <summary>
        /// Same one-time load flag as m_bFtaList, for m_cmdArgsTable in GetCmdLineArgs.
        /// </summary>
        private bool m_bCmdArgs;
        /// <summary>
        /// Application id to its associations as the parser returns them; one association's
        /// Extension may hold several extensions joined by ';', which SplitFtas separates.
        /// </summary>
        private Dictionary<string, List<AppFta>> m_ftaTable;
        private Dictionary<string, string> m_cmdArgsTable;

        /// <summary>
        /// Parses the deployment configuration from the given stream
        /// </summary>
        /// <param name="stream"></param>
        public PkgDeploymentConfig(Stream stream)
        {
            Logger.LogEntry(".ctor");
            try
            {
                // Both tables start empty, so neither is null before the first GetFta or
                // GetCmdLineArgs call replaces it.
                m_ftaTable = new Dictionary<string, List<AppFta>>();
                m_cmdArgsTable = new Dictionary<string, string>();
                m_xmlParser = new XmlParser(stream, AppVXmlType.DeploymentConfig);
            }
            catch (ArgumentNullException ex)
            {
                // ArgumentNullException has to be caught before its base ArgumentException; both
                // end up as the same InvalidConfigFileException.
                Logger.LogError("Argument Null Exception occurred in constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid format for Deploy Config File stream ", ex);
            }
            catch (ArgumentException ex)
            {
                Logger.LogError("Argument Exception occurred in constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid format for Deploy Config File stream ", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Exception occurred in constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid Deploy Config File stream occurred ", ex);
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference Exception occurred in constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid Deploy Config File stream occurred ", ex);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown unchanged, keeping its own type and
                // stack.
                Logger.LogError("General Exception occurred in constructor.", ex, ".ctor", null);
                throw;
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        public string[] GetDisabledAppIds()
        {
            Logger.LogEntry("GetDisabledAppIds");
            try
            {
                // Nothing is cached here, so every call repeats the parser lookup.
                m_disabledAppsList = m_xmlParser.GetDisabledApps();
                return m_disabledAppsList;
            }
            finally
            {
                Logger.LogExit("GetDisabledAppIds");
            }
        }

        public string[] GetEnabledAppIds()
        {
            Logger.LogEntry("GetEnabledAppIds");
            try
            {
                m_enabledAppsList = m_xmlParser.GetEnabledApps();
                return m_enabledAppsList;
            }
            finally
            {
                Logger.LogExit("GetEnabledAppIds");
            }
        }

        /// <summary>
        /// Gets the file type associations of an application, one per extension
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public AppFta[] GetFta(string appId)
        {
            Logger.LogEntry("GetFta");
            try
            {
                AppFta[] ftas = null;
                // A null id throws, while an empty id skips the lookup and returns null, the same
                // as an id that has no associations.
                if (appId == null)
                {
                    Logger.LogError("Argument Null Exception occurred in GetFta.", null, "GetFta", null);
                    throw new ArgumentNullException("appId");
                }
                if (appId.Length != 0)
                {
                    List<AppFta> appFtas = new List<AppFta>();
                    // The table is loaded only on the first call that has a non-empty id.
                    if (!m_bFtaList)
                    {
                        Logger.LogMessage("Fetching Fta", "GetFta");
                        m_ftaTable = m_xmlParser.GetFta();
                        m_bFtaList = true;
                    }
                    // A null or empty table, or an id not in it, leaves ftas null, so callers get
                    // null rather than an empty array.
                    if (m_ftaTable != null && m_ftaTable.Count != 0 && m_ftaTable.TryGetValue(appId, out appFtas))
                    {
                        // Example: one association whose Extension is ".txt;.log" comes back as
                        // two AppFta entries, ".txt" and ".log", with the same name, description
                        // and MIME type.
                        ftas = SplitFtas(appFtas).ToArray();
                    }
                }
                return ftas;
            }
            finally
            {
                Logger.LogExit("GetFta");
            }
        }

        public string GetCmdLineArgs(string appId)
        {
            Logger.LogEntry("GetCmdLineArgs");
            try
            {
                if (appId == null)
                {
                    Logger.LogError("Null Exception occurred in GetCmdLineArgs.", null, "GetCmdLineArgs", null);
                    throw new ArgumentNullException("appId", "appId cannot be null.");
                }
                // An empty id returns null without loading the table.
                if (appId.Length != 0)
                {
                    if (!m_bCmdArgs)
                    {
                        Logger.LogMessage("Fetching Cmd Line Args", "GetCmdLineArgs");
                        m_cmdArgsTable = m_xmlParser.GetCmdLineArgs();
                        m_bCmdArgs = true;
                    }
                    string cmdLineArgs;
                    // A null table, an empty table and an unknown id all end in the null return
                    // below.
                    if (m_cmdArgsTable != null && m_cmdArgsTable.Count != 0 && m_cmdArgsTable.TryGetValue(appId, out cmdLineArgs))
                    {
                        return cmdLineArgs;
                    }
                }
                return null;
            }
            finally
            {
                Logger.LogExit("GetCmdLineArgs");
            }
        }

        public string GetWorkingDirectory(string appId)
        {
            Logger.LogEntry("GetWorkingDirectory");
            try
            {
                if (appId == null)
                {
                    Logger.LogError("Argument Null Exception occurred in GetWorkingDirectory.", null, "GetWorkingDirectory", null);
                    throw new ArgumentNullException("appId", "appId cannot be null");
                }
                // Not cached; the parser is asked on every call, and a null or empty answer means
                // no directory is configured and is returned as it is.
                string workingDirectory = m_xmlParser.GetWorkingDirectory(appId);
                if (string.IsNullOrEmpty(workingDirectory))
                {
                    Logger.LogMessage("No working directory is configured", "GetWorkingDirectory");
                }
                else
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "PkgDeploymentConfig::GetWorkingDirectory - working directory is '{0}'", workingDirectory), "GetWorkingDirectory");
                }
                return workingDirectory;
            }
            finally
            {
                Logger.LogExit("GetWorkingDirectory");
            }
        }

        #region Private Methods
        /// <summary>
        /// Splits associations holding several ';' separated extensions into one association per extension
        /// </summary>
        /// <param name="orgftas"></param>
        /// <returns></returns>
        private static List<AppFta> SplitFtas(List<AppFta> orgftas)
        {
            // An empty input list gives null, not an empty list.
            if (orgftas.Count == 0)
            {
                return null;
            }
            List<AppFta> result = new List<AppFta>();
            foreach (AppFta fta in orgftas)
            {
                // Split keeps empty pieces, so ".txt;" yields ".txt" and an empty extension.
                string[] extensions = fta.Extension.Split(new char[] { ';' });
                // Each piece becomes its own AppFta that copies the source association's name,
                // description and MIME type, in the original order.
                result.AddRange(extensions.Select(sExt => new AppFta(fta.Name, fta.Description, sExt, fta.MimeType)));
            }
            return result;
        }
        #endregion
    }
}
