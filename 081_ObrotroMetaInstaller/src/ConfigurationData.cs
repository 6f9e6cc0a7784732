using System;
using System.Globalization;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Represents the data that should be persisted to disk such that any installation can be resumed.
    /// </summary>
    [XmlRoot]
    public sealed class ConfigurationData
    {
        /// <summary>
        /// Any value not present in a loaded file keeps this default of 80.
        /// </summary>
        public ConfigurationData()
        {
            this.WcfPort = int.Parse("80", CultureInfo.InvariantCulture);
        }

        [XmlElement]
        public bool EnableBrokerFirewallPorts { get; set; }

        [XmlElement]
        public int WcfPort { get; set; }

        [XmlElement]
        public string FarmGuid { get; set; }

        [XmlElement]
        public string ControllerNames { get; set; }

        [XmlElement]
        public string InstalledVdaVersion { get; set; }

        /// <summary>
        /// Static, so XmlSerializer does not write it to the file; it is still printed by ToString.
        /// </summary>
        public static bool InstallationResuming { get; set; }

        /// <summary>
        /// Writes the XML serialized version of the configuration data to the specified file
        /// </summary>
        /// <param name="preferences"></param> <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="IOException">If the file cannot be opened, this exception is thrown</exception>
        /// <exception cref="UnauthorizedAccessException">If you don't have write permissions an exception will be thownn</exception>
        public static bool WriteToXmlFile(ConfigurationData preferences, string filePath)
        {
            bool success;
            TextWriter tw = null;
            try
            {
                string dir = Path.GetDirectoryName(filePath);
                if (dir != null && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Overwrites any existing file.
                tw = new StreamWriter(filePath);

                XmlSerializer ser = new XmlSerializer(typeof(ConfigurationData));

                ser.Serialize(tw, preferences);
                success = true;
            }
            finally
            {
                if (tw != null)
                {
                    tw.Close();
                }
            }
            return success;
        }

        /// <summary>
        /// Reads an XML serialized version of the configuration data from the specified file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="FileNotFoundException">If the file cannot be opened this exception is thrown.</exception>
        /// <exception cref="UnauthorizedAccessException">If you
        /// don't have permission to open the file, an exception will be thrown.</exception>
        public static ConfigurationData ReadFromXmlFile(string filePath)
        {
            FileStream fs = null;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                XmlSerializer xs = new XmlSerializer(typeof(ConfigurationData));

                // DTDs are prohibited and no resolver is set, so the file cannot pull in external
                // entities.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(fs, settings))
                {
                    return (ConfigurationData)xs.Deserialize(reader);
                }
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("InstallationResuming = " + InstallationResuming.ToString() + Environment.NewLine);
            buffer.Append("EnableBrokerFirewallPorts = " + EnableBrokerFirewallPorts.ToString() + Environment.NewLine);
            buffer.Append("WcfPort = " + WcfPort + Environment.NewLine);
            buffer.Append("FarmGuid = " + FarmGuid + Environment.NewLine);
            buffer.Append("ControllerNames = " + ControllerNames + Environment.NewLine);
            buffer.Append("InstalledVdaVersion = " + InstalledVdaVersion + Environment.NewLine);
            buffer.Append(Environment.NewLine);
            return buffer.ToString();
        }
    }
}
