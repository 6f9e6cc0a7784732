/*
 * Collects the results of one log analysis into a serializable record. DataParser.Convert copies
 * values from static state on MsiLogAnalyzer, RegSettings, EnvironmentInfo and CommonUtils into a
 * DataBundle, whose members carry the short wire names declared on LibCoreDC. Numeric fields that
 * cannot be read or parsed fall back to -1, and Resolution is left null when no troubleshooting
 * result exists. Convert must run after the analyzer has filled MsiInfoInstance and
 * MsiErrorInfoInstance, since both are dereferenced without null checks.
 */
using System;
using System.Runtime.Serialization;
using System.Globalization;
using Obrotro.MSILogAnalyzer;

namespace Obrotro.MSILogAnalyzer
{   
    /// <summary>
    /// The DataMember names, not the property names, are the keys written when this contract is
    /// serialized, so renaming a property leaves the output unchanged but editing a Name string
    /// changes the format.
    /// </summary>
    [DataContract]
    public class LibCoreDC
    {
        [DataMember(Name = "sid")]
        public string SessionId { get; set; }

        [DataMember(Name = "uts")]
        public string TimeStart { get; set; }

        [DataMember(Name = "ute")]
        public string TimeEnd { get; set; }

        [DataMember(Name = "ver")]
        public string ToolVersion { get; set; }

        [DataMember(Name = "src")]
        public long TriggerSrc { get; set; }

        [DataMember(Name = "mid")]
        public string MachineId { get; set; }

        [DataMember(Name = "comsysUid")]
        public string ComputerSystemUid { get; set; }

        [DataMember(Name = "cryptoUid")]
        public string CryptoMachineUid { get; set; }

        [DataMember(Name = "over")]
        public string OSVersion { get; set; }

        [DataMember(Name = "obit")]
        public int OSBitness { get; set; }

        [DataMember(Name = "mplg")]
        public int MsiProductLanguage { get; set; }

        [DataMember(Name = "mllg")]
        public int MsiLogLanguage { get; set; }

        [DataMember(Name = "mmts")]
        public string MsiStartTime { get; set; }

        [DataMember(Name = "mmte")]
        public string MsiEndTime { get; set; }

        [DataMember(Name = "mnam")]
        public string MsiName { get; set; }

        [DataMember(Name = "pnam")]
        public string MsiProductName { get; set; }

        [DataMember(Name = "mver")]
        public string MsiVersion { get; set; }

        [DataMember(Name = "mRet")]
        public int MsiMainEngineReturnCode { get; set; }

        [DataMember(Name = "mtyp")]
        public int InstallationType { get; set; }

        [DataMember(Name = "mErr")]
        public long MsiErrorCode { get; set; }

        [DataMember(Name = "mAct")]
        public string MsiFailingAction { get; set; }

        [DataMember(Name = "mOpr")]
        public string MsiFailingOperation { get; set; }

        [DataMember(Name = "mCat")]
        public long MsiActionObjectCategory { get; set; }

        [DataMember(Name = "mobj")]
        public string MsiActionObject { get; set; }

        [DataMember(Name = "minf")]
        public string MsiActionInfo { get; set; }

        [DataMember(Name = "mapr")]
        public long MsiActionParam { get; set; }

        [DataMember(Name = "rsol")]
        public string Resolution { get; set; }

    }
    /// <summary>
    /// Adds no members of its own; Convert fills and returns this type, which carries every
    /// LibCoreDC member.
    /// </summary>
    public class DataBundle : LibCoreDC
    {

    }

    public static class DataParser
    {
        /// <summary>
        /// Builds a fresh bundle on each call with nothing cached, so calls made at different
        /// points of an analysis can return different values.
        /// </summary>
        public static DataBundle Convert()
        {
            DataBundle dataBundle = new DataBundle();

            dataBundle.SessionId = MsiLogAnalyzer.SessionId;
            dataBundle.TimeStart = MsiLogAnalyzer.StartTime;
            dataBundle.TimeEnd = MsiLogAnalyzer.EndTime;
            dataBundle.ToolVersion = MsiLogAnalyzer.ToolVersion;
            dataBundle.TriggerSrc = MsiLogAnalyzer.TriggerSrc;

            dataBundle.MachineId = RegSettings.GetMachineId();

            dataBundle.OSVersion = EnvironmentInfo.OSVersion;
            dataBundle.OSBitness = EnvironmentInfo.OSBit;
            dataBundle.MsiProductLanguage = MsiLogAnalyzer.MsiInfoInstance.MsiProductLanguageId;
            dataBundle.MsiLogLanguage = MsiLogAnalyzer.MsiInfoInstance.MsiLogLanguageId;
            // A time with no zone marker is treated as local by ToUniversalTime, and the
            // round-trip "o" format then renders it as an ISO 8601 string ending in Z; text that
            // Convert.ToDateTime cannot parse throws FormatException out of Convert.
            dataBundle.MsiStartTime = System.Convert.ToDateTime(MsiLogAnalyzer.MsiInfoInstance.MsiStartTime).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            dataBundle.MsiEndTime = System.Convert.ToDateTime(MsiLogAnalyzer.MsiInfoInstance.MsiEndTime).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            dataBundle.MsiName = MsiLogAnalyzer.MsiInfoInstance.ProductMsi;
            dataBundle.MsiProductName = MsiLogAnalyzer.MsiInfoInstance.ProductName;
            dataBundle.MsiVersion = MsiLogAnalyzer.MsiInfoInstance.ProductVersion;
            int parsedReturnCode;
            // Parsing uses the current culture; a code such as "1603" becomes 1603, while null,
            // empty or non-numeric text becomes -1.
            if (Int32.TryParse(MsiLogAnalyzer.MsiInfoInstance.MainEngineReturnCode, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsedReturnCode))
            {
                dataBundle.MsiMainEngineReturnCode = Int32.Parse(MsiLogAnalyzer.MsiInfoInstance.MainEngineReturnCode, CultureInfo.CurrentCulture);
            }
            else
            {
                dataBundle.MsiMainEngineReturnCode = -1;
            }

            dataBundle.InstallationType = (int)MsiLogAnalyzer.MsiErrorInfoInstance.TheInstallType;

            // -1 marks an unavailable error code both when the log yielded no error text and when
            // GetErrorCode throws, so a failed parse never aborts building the bundle.
            if (!string.IsNullOrEmpty(MsiLogAnalyzer.MsiErrorInfoInstance.ErrorCode))
            {
                try
                {
                    dataBundle.MsiErrorCode = MsiLogAnalyzer.MsiErrorInfoInstance.GetErrorCode();
                }
                catch (System.Exception )
                {
                    dataBundle.MsiErrorCode = -1;
                }
            }
            else
            {
                dataBundle.MsiErrorCode = -1;
            }
            dataBundle.MsiFailingAction = MsiLogAnalyzer.MsiErrorInfoInstance.Action;
            dataBundle.MsiFailingOperation = MsiLogAnalyzer.MsiErrorInfoInstance.Operation;
            dataBundle.MsiActionObjectCategory = (int)MsiLogAnalyzer.MsiErrorInfoInstance.ActionObjectCategory;
            dataBundle.MsiActionObject = MsiLogAnalyzer.MsiErrorInfoInstance.ActionObjectInfo;
            dataBundle.MsiActionInfo = MsiLogAnalyzer.MsiErrorInfoInstance.ActionDataStr;
            dataBundle.MsiActionParam = 1;

            // Either UID can be null, since both helpers return null on any failure or when the
            // value is one of their rejected placeholder GUIDs.
            dataBundle.ComputerSystemUid = CommonUtils.GetComputerSystemUid();
            dataBundle.CryptoMachineUid = CommonUtils.GetCryptoMachineUid();
            // Only a non-null troubleshooting result supplies a KB article for Resolution.
            if (MsiLogAnalyzer.TroubleshootInfoInstance != null)
            {
                dataBundle.Resolution = MsiLogAnalyzer.TroubleshootInfoInstance.KBArticle;
            }
            else
            {
                // No known KB article has been found for the failure
                dataBundle.Resolution = null;
            }
            return dataBundle;
        }
    }
}
