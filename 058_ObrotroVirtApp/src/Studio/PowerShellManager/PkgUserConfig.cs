/*
 * Wraps a user configuration XML stream in an XmlParser, together with a user group name, and
 * returns the enabled and disabled application ids it lists. The constructor rejects a null group
 * before parsing. It maps argument, XML and null-reference failures from the parser into
 * InvalidConfigFileException, and other exceptions pass through unchanged. The group name is only
 * stored and exposed through UserGroup, and the id queries ask the parser afresh on every call.
 */
using System;
using System.IO;
using System.Xml;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Reads the user configuration of a package for a user group
    /// </summary>
    public class PkgUserConfig
    {
        private string m_userGroup;
        private string[] m_disabledAppsList;
        private string[] m_enabledAppsList;
        private XmlParser m_xmlParser;

        public string UserGroup
        {
            get { return m_userGroup; }
            // The setter accepts any value, including null, which the constructor refuses.
            set { m_userGroup = value; }
        }

        public PkgUserConfig(Stream inStream, string userGroup)
        {
            Logger.LogEntry(".ctor");
            // Checked before the try, so a null group throws ArgumentNullException directly and
            // the exit log line is not written.
            if (userGroup == null)
            {
                Logger.LogError("Argument Null Exception occurred in GetCmdLineArgs.", null, ".ctor", null);
                throw new ArgumentNullException("userGroup");
            }
            try
            {
                m_userGroup = userGroup;
                m_xmlParser = new XmlParser(inStream, AppVXmlType.UserConfig);
            }
            catch (ArgumentNullException ex)
            {
                // Caught ahead of its base ArgumentException; both become the same
                // InvalidConfigFileException.
                Logger.LogError("Argument Null Exception occurred in Constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid format for User Config File stream ", ex);
            }
            catch (ArgumentException ex)
            {
                Logger.LogError("Argument Exception occurred in Constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid format for User Config File stream ", ex);
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Exception occurred in Constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid User Config File stream  occurred ", ex);
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference Exception occurred in Constructor.", ex, ".ctor", null);
                throw new InvalidConfigFileException("Invalid User Config File stream  occurred ", ex);
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception occurred in Constructor.", ex, ".ctor", null);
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
                // Not cached; each call returns the parser's current answer.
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
                // Also not cached.
                m_enabledAppsList = m_xmlParser.GetEnabledApps();
                return m_enabledAppsList;
            }
            finally
            {
                Logger.LogExit("GetEnabledAppIds");
            }
        }
    }
}
