/*
 * Analyzes a Windows Installer log to find the failing action, its error code and the object
 * behind the failure (registry key, file, service or stack trace), then asks an
 * ErrorTroubleshooter for a resolution. All results live in static shared state: MsiInfoInstance,
 * MsiErrorInfoInstance, TroubleshootInfoInstance and the timing strings, so callers read them
 * after ProcessMsiLog returns and call ResetObject between logs. ProcessMsiLog picks cultures with
 * SwitchLanguage, fills the localized LocalTokens with LoadResources, may override four of them
 * with UpdateResources, then scans the log line by line until a return-value-3 line and keeps
 * reading only for product details and end time. IdentifyActionObjectCategory returns nothing and
 * works through ObjectCategoryInstance and ActionObjectInfoInstance, which callers seed before the
 * call and copy back after it.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Resources;
using System.Globalization;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// All state is static, so one set of results exists per process; a second ProcessMsiLog call
    /// waits on the lock and then replaces the results of the first.
    /// </summary>
    public static class MsiLogAnalyzer
    {
        #region Getter Setter

        /// <summary>
        /// Shared monitor for ProcessMsiLog, SwitchLanguage, LoadResources and
        /// IdentifyActionObjectCategory; C# locks are reentrant, so ProcessMsiLog can call the
        /// other three while it already holds this lock.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Product-level data for the current log (name, version, msi path, start and end time,
        /// main engine return code); ProcessMsiLog fills it in place and ResetObject replaces it
        /// with a new instance.
        /// </summary>
        private static MsiInfo _info = new MsiInfo();
        public static MsiInfo MsiInfoInstance
        {
            get  { return _info;  }
            set  {  _info = value;  }
        }

        /// <summary>
        /// Failure details built up during the scan: error code, action, operation, message lists
        /// and object category; ProcessMsiLog changes it in place and ResetObject replaces it.
        /// </summary>
        private static MsiErrorInfo _errorInfo = new MsiErrorInfo();
        public static MsiErrorInfo MsiErrorInfoInstance
        {
            get  { return _errorInfo;   }
            set  {  _errorInfo = value;  }
        }

        /// <summary>
        /// Assigned only when ProcessMsiLog ends with a non-empty error code; ResetObject does not
        /// replace it, so after a run that ends early it still holds the previous result.
        /// </summary>
        private static TroubleshootInfo _troubleshootInfo = new TroubleshootInfo();
        public static TroubleshootInfo TroubleshootInfoInstance
        {
            get { return _troubleshootInfo; }
            set { _troubleshootInfo = value;}
        }
        /// <summary>
        /// This field and _actionObjectInfo are the in/out slots of IdentifyActionObjectCategory:
        /// callers seed them from MsiErrorInfoInstance, the method overwrites them only when a
        /// pattern matches, and callers copy them back afterwards.
        /// </summary>
        private static ObjectCategory _actionObjectCategory = ObjectCategory.Other;
        public static ObjectCategory ObjectCategoryInstance
        {
            get { return _actionObjectCategory;  }
            set { _actionObjectCategory = value; }
        }

        private static string _actionObjectInfo = null;
        public static string ActionObjectInfoInstance
        {
            get { return _actionObjectInfo; }
            set { _actionObjectInfo = value; }
        }
        /// <summary>
        /// Reads LocalTokens.xmlSchema, which LoadResources sets from the product culture, so the
        /// value follows the most recent LoadResources call.
        /// </summary>
        public static string ToolXmlSchema
        {
            get { return LocalTokens.xmlSchema; }
        }
        /// <summary>
        /// ResetObject blanks this; no method in this class assigns any other value.
        /// </summary>
        public static string SessionId
        {
            get; set;
        }
        public static string ToolVersion
        {
            get; set;
        }
        /// <summary>
        /// ProcessMsiLog stamps StartTime and EndTime as UTC round-trip ("o") strings, so they
        /// record when the analysis ran, not when the install ran.
        /// </summary>
        public static string StartTime
        {
            get; set;
        }
        public static string EndTime
        {
            get; set;
        }
        /// <summary>
        /// Created by SwitchLanguage and read by LoadResources and UpdateResources; it stays null
        /// until SwitchLanguage first runs, which LoadResources covers by calling
        /// SwitchLanguage(1033, 1033).
        /// </summary>
        public static ResourceManager ResourceMgr { get; private set; }

        /// <summary>
        /// Tokens that must match text written by the installer engine use MsiLogCulture; product
        /// field labels, prodstoptoken1 and the schema use MsiProductCulture. Only SwitchLanguage
        /// sets either.
        /// </summary>
        public static CultureInfo MsiLogCulture { get; private set; }
        public static CultureInfo MsiProductCulture { get; private set; }

        /// <summary>
        /// Distinct from ProcessMsiLog's triggerSource parameter, which hides this field inside
        /// that method; there, this field is reached only through TriggerSrc.
        /// </summary>
        private static TriggerSource triggerSource;
        /// <summary>
        /// Stores the enum but exposes it as long: the getter widens the enum's int value and the
        /// setter narrows back through int, so ResetObject's 0 becomes the enum member with value
        /// 0.
        /// </summary>
        public static long TriggerSrc
        {
            get
            {
                return (int)triggerSource;
            }

            set
            {
                triggerSource = (TriggerSource)((int)value);
            }
        }
        #endregion
        #region Util Function
        // reseting values during a everytime when a new log check is caled
        public static void ResetObject()
        {
            // Does not touch TroubleshootInfoInstance, the two cultures, ResourceMgr, LocalTokens
            // or the object-category slots, so those carry over to the next log unless a later
            // call replaces them.
            EndTime = "";
            SessionId = "";
            StartTime = "";
            ToolVersion = "";
            TriggerSrc = 0;
            // ProcessMsiLog sets this to 2 for x64 and 1 otherwise; 0 is only the reset value.
            EnvironmentInfo.OSBit = 0;
            MsiErrorInfoInstance = new MsiErrorInfo();
            MsiInfoInstance = new MsiInfo();
        }

        /// <summary>
        /// Maps each numeric language id through one table for both log and product: 1041 ja, 1031
        /// de, 1033 en, 1034 es, 1046 and 2070 both pt, 1036 fr, 9 zh-cn, anything else en. For
        /// example SwitchLanguage(1031, 0) gives a de log culture and an en product culture. Every
        /// call also builds a fresh ResourceManager, so LoadResources must run afterwards for
        /// LocalTokens to follow the new cultures.
        /// </summary>
        public static void SwitchLanguage(int msiloglangId, int msiproductlangId)
        {
            lock (lockObject)
            {
                switch (msiloglangId)
                {
                    case 1041:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("ja");
                        break;
                    case 1031:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("de");
                        break;
                    case 1033:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("en");
                        break;
                    case 1034:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("es");
                        break;
                    case 1046:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("pt");
                        break;
                    case 2070:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("pt");
                        break;
                    case 1036:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("fr");
                        break;
                    case 9:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("zh-cn");
                        break;
                    default:
                        MsiLogCulture = CultureInfo.CreateSpecificCulture("en");
                        break;
                }

                switch (msiproductlangId)
                {
                    case 1041:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("ja");
                        break;
                    case 1031:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("de");
                        break;
                    case 1033:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("en");
                        break;
                    case 1034:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("es");
                        break;
                    case 1046:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("pt");
                        break;
                    case 2070:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("pt");
                        break;
                    case 1036:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("fr");
                        break;
                    case 9:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("zh-cn");
                        break;
                    default:
                        MsiProductCulture = CultureInfo.CreateSpecificCulture("en");
                        break;
                }

                // The manifest name must match the embedded resources in this assembly;
                // ResourceManager.GetString falls back through the culture's parents to the
                // neutral resources when a culture-specific string is missing.
                ResourceMgr = new ResourceManager("Obrotro.MSILogAnalyzer.Resources.Resources", typeof(MsiLogAnalyzer).Assembly);
            }
        }

        /// <summary>
        /// Copies every localized token the parser matches into the static LocalTokens fields.
        /// Product name, version, language, prodstoptoken1 and the schema use MsiProductCulture;
        /// all the others use MsiLogCulture. Calling it before SwitchLanguage falls back to English
        /// for both cultures.
        /// </summary>
        public static void LoadResources()
        {
            lock (lockObject)
            {
                if (ResourceMgr == null)
                {
                    // SwitchLanguage takes the same lockObject already held here, which is allowed
                    // because the lock is reentrant.
                    SwitchLanguage(1033, 1033);
                }

                LocalTokens.productName = ResourceMgr.GetString("MSIProductName_text", MsiProductCulture);
                LocalTokens.productVersion = ResourceMgr.GetString("MSIProductVersion_text", MsiProductCulture);
                LocalTokens.productLanguage = ResourceMgr.GetString("MSIProductLanguage_text", MsiProductCulture);
                LocalTokens.returnValue = ResourceMgr.GetString("MSIReturnValue_text", MsiLogCulture);
                LocalTokens.product = ResourceMgr.GetString("MSIProduct_text", MsiLogCulture);
                LocalTokens.error2 = ResourceMgr.GetString("MSIError2_text", MsiLogCulture);
                LocalTokens.stoptoken0 = ResourceMgr.GetString("MSIStopToken0_text", MsiLogCulture);
                LocalTokens.stoptoken1 = ResourceMgr.GetString("MSIStopToken1_text", MsiLogCulture);
                LocalTokens.stoptokennospace = ResourceMgr.GetString("MSIStopTokenNoSpace_text", MsiLogCulture);
                LocalTokens.actionstart = ResourceMgr.GetString("MSIActionstart_text", MsiLogCulture);
                LocalTokens.msiservertoken = ResourceMgr.GetString("MSIServer_text", MsiLogCulture);
                LocalTokens.msipackageextractedtoken = ResourceMgr.GetString("MSIPackageExtracted_text", MsiLogCulture);
                LocalTokens.msipackagetrerievedtoken = ResourceMgr.GetString("MSIPackageRetrieved_text", MsiLogCulture);
                LocalTokens.msicustomactionscheduletoken = ResourceMgr.GetString("MSICustomActionSchedule_text", MsiLogCulture);
                LocalTokens.msitargettoken = ResourceMgr.GetString("MSITarget_text", MsiLogCulture);
                LocalTokens.msiactiontypetoken = ResourceMgr.GetString("MSIActionType_text", MsiLogCulture);
                LocalTokens.msicustomactiondatatoken = ResourceMgr.GetString("MSICustomActionData_text", MsiLogCulture);
                LocalTokens.msidisablerollbacktoken = ResourceMgr.GetString("MSIDisableRollback_text", MsiLogCulture);
                LocalTokens.msirollbackinfotoken = ResourceMgr.GetString("MSIRollbackInfo_text", MsiLogCulture);
                LocalTokens.msiactionstartnametoken = ResourceMgr.GetString("MSIActionStartName_text", MsiLogCulture);
                LocalTokens.msiinvokingremotecustomactiontoken = ResourceMgr.GetString("MSIInvokingremotecustomaction_text", MsiLogCulture);
                LocalTokens.msientrypointtoken = ResourceMgr.GetString("MSIEntrypoint_text", MsiLogCulture);
                LocalTokens.msiexeecutingoptoken = ResourceMgr.GetString("MSIExecutingop_text", MsiLogCulture);
                LocalTokens.msinotetoken = ResourceMgr.GetString("MSINote_text", MsiLogCulture);
                LocalTokens.msinote2token = ResourceMgr.GetString("MSINote2_text", MsiLogCulture);
                LocalTokens.msierrortoken = ResourceMgr.GetString("MSIError_text", MsiLogCulture);
                LocalTokens.msicustomactiontoken = ResourceMgr.GetString("MSICustomAction_text", MsiLogCulture);
                LocalTokens.msireturnedactualerrorcodetoken = ResourceMgr.GetString("MSIReturnedActualErrorCode_text", MsiLogCulture);
                LocalTokens.msiselectactiontoken = ResourceMgr.GetString("MSISelectAction_text", MsiLogCulture);
                LocalTokens.msiinstallerrollbacktoken = ResourceMgr.GetString("MSIInstallerRollback_text", MsiLogCulture);
                LocalTokens.msicontactvendoractiontoken = ResourceMgr.GetString("MSIContactVendorAction_text", MsiLogCulture);
                LocalTokens.msiclienttoken = ResourceMgr.GetString("MSIClient_text", MsiLogCulture);
                LocalTokens.msidebugerrortoken = ResourceMgr.GetString("MSIDebugError_text", MsiLogCulture);
                LocalTokens.msimainenginethreadisreturningtoken = ResourceMgr.GetString("MSIMainEngineThreadisreturning_text", MsiLogCulture);
                // prodstoptoken1 ends the product name and version values that follow productName
                // and productVersion, so it shares their product culture rather than the log
                // culture.
                LocalTokens.prodstoptoken1 = ResourceMgr.GetString("MSIProdStopToken1_text", MsiProductCulture);
                LocalTokens.operationentrytoken = ResourceMgr.GetString("MSIEntryOperationToken_text", MsiLogCulture);
                LocalTokens.xmlSchema = ResourceMgr.GetString("XmlSchema_text", MsiProductCulture);
            }
        }
        public static void UpdateResources(string fullContent)
        {
            // Adjusts log-culture tokens to the log's actual text. When the log already contains
            // the return-value token, then "3" and the no-space stop token, in any of three
            // spellings (plain space, no-break space before a colon, or a colon), the loaded
            // tokens match and nothing changes. Reads LocalTokens and ResourceMgr, so
            // LoadResources must have run first; it takes no lock itself.
            if (fullContent.Contains(LocalTokens.returnValue + " 3" + LocalTokens.stoptokennospace) ||
                fullContent.Contains(LocalTokens.returnValue + "\xA0: 3" + LocalTokens.stoptokennospace) ||
                fullContent.Contains(LocalTokens.returnValue + ": 3" + LocalTokens.stoptokennospace))
                return;
            // A French product culture only swaps returnValue to a fixed French phrase and skips
            // the LangId lookup, leaving error2, msierrortoken and product as LoadResources set
            // them.
            if (MsiProductCulture.LCID == 1036)
            {
                LocalTokens.returnValue = "Valeur renvoyée";
                return;
            }
            
            
            // The last "LangId=" in the log decides the override culture. The value runs from just
            // after the 7 characters of "LangId=" up to the next comma, so "LangId=1031," yields
            // "1031". A log without "LangId=", or without a comma after it, yields an empty value.
            int langIdIndex = fullContent.LastIndexOf("LangId=");
            int comma = langIdIndex < 0 ? -1 : fullContent.IndexOf(',', langIdIndex);
            string langid = comma < 0 ? "" : fullContent.Substring(langIdIndex + 7, comma - langIdIndex - 7);
            int languageId;
            // Defaults to en, so an absent, empty or non-numeric LangId, or an id outside the
            // table, reloads the four tokens in English; "LangId=1041," gives ja.
            CultureInfo logCulture = CultureInfo.CreateSpecificCulture("en");
            if (!String.IsNullOrEmpty(langid) && Int32.TryParse(langid, out languageId))
                switch(languageId)
                {
                    case 1041: 
                        logCulture = CultureInfo.CreateSpecificCulture("ja");
                        break;
                    case 1031:
                        logCulture = CultureInfo.CreateSpecificCulture("de");
                        break;
                    case 1033:
                        logCulture = CultureInfo.CreateSpecificCulture("en");
                        break;
                    case 1034:
                        logCulture = CultureInfo.CreateSpecificCulture("es");
                        break;
                    case 1046:
                        logCulture = CultureInfo.CreateSpecificCulture("pt");
                        break;
                    case 2070:
                        logCulture = CultureInfo.CreateSpecificCulture("pt");
                        break;
                    case 1036:
                        logCulture = CultureInfo.CreateSpecificCulture("fr");
                        break;
                    case 9:
                        logCulture = CultureInfo.CreateSpecificCulture("zh-cn");
                        break;
                    default:
                        logCulture = CultureInfo.CreateSpecificCulture("en");
                        break;
                }
            // Only these four tokens are reloaded; every other token keeps the culture chosen by
            // SwitchLanguage.
            LocalTokens.returnValue = ResourceMgr.GetString("MSIReturnValue_text", logCulture);
            LocalTokens.error2 = ResourceMgr.GetString("MSIError2_text", logCulture);
            LocalTokens.msierrortoken = ResourceMgr.GetString("MSIError_text", logCulture);
            LocalTokens.product = ResourceMgr.GetString("MSIProduct_text", logCulture);
        }
        /// <summary>
        /// 0 gives Install, 1 Upgrade and 2 Remove; any other value, negatives included, falls back
        /// to Install.
        /// </summary>
        public static InstallType GetInstallType(int installationMode)
        {
            switch (installationMode)
            {
                case 0:
                    return InstallType.Install;
                case 1:
                    return InstallType.Upgrade;
                case 2:
                    return InstallType.Remove;
                default:
                    return InstallType.Install;

            }
        }

        /// <summary>
        /// Runs the whole analysis under the lock and leaves its results in the static instances.
        /// Order matters: timing and environment fields are set, per-run error fields cleared, the
        /// file read whole for GetMsiInfo and language detection, then read again line by line. The
        /// first loop tracks the current action and collects messages up to the return-value-3
        /// line; the second loop only refreshes product details and end time. The failing action
        /// and object are then resolved, earlier messages merged in, and ErrorTroubleshooter
        /// consulted.
        /// </summary>
        public static void ProcessMsiLog(string msiLogFile, bool isX64, TriggerSource triggerSource, int installationMode)
        {
            lock (lockObject)
            {
                // A null or empty path returns before StartTime is stamped, so every result from
                // the previous run is left as it was.
                if (String.IsNullOrEmpty(msiLogFile))
                    return;

                // StartTime marks when this analysis began; ToolVersion is the version of the
                // assembly that contains this class.
                StartTime = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                ToolVersion = Util.GetAssemblyVersion(Assembly.GetAssembly(typeof(Obrotro.MSILogAnalyzer.MsiLogAnalyzer)));

                if (isX64)
                    EnvironmentInfo.OSBit = 2;
                else
                    EnvironmentInfo.OSBit = 1;

                Log.Init(Assembly.GetExecutingAssembly().GetName().Name);

                MsiErrorInfoInstance.ErrorCode = "";
                // Scan state: isMsiReturnValueFound ends the first loop; isMsiActionFailed stops
                // collecting unknown messages once a product error line is seen; isRollbackFound
                // stops action tracking after rollback lines; continueMarkingFound marks a
                // CustomActionSchedule entry whose target comes on a later line.
                bool isMsiReturnValueFound = false;
                bool isRollbackFound = false;
                bool isMsiActionFailed = false;
                bool continueMarkingFound = false;
                string lastKnownActionName = "";
                DateTime lastKnownActionStartTime = new DateTime();
                MsiErrorInfoInstance.Action = "";
                MsiErrorInfoInstance.ActionData = "";
                MsiErrorInfoInstance.Operation = "";
                // Starts at "0", so if GetMsiInfo leaves it unchanged the check below treats the
                // log as a success.
                MsiInfoInstance.MainEngineReturnCode = "0";
                Obrotro.MSILogAnalyzer.MsiLogAnalyzer.TriggerSrc = (int)triggerSource;
                // Keys scheduled custom actions by target and started actions by name, plus a
                // temporary "UnfinishedCustomActionSchedule" key; after the scan it is looked up
                // with the Operation string, so Action and ActionData come from here only when
                // Operation equals one of these keys.
                Dictionary<string, MsiActionDetails> lastKnownActionDetails = new Dictionary<string, MsiActionDetails>();
                MsiErrorInfoInstance.FailingBinary = "";
                MsiErrorInfoInstance.TheInstallType = GetInstallType(installationMode);

                // A missing file returns after the per-run fields were cleared, leaving ErrorCode
                // empty, so no troubleshooting runs and EndTime is not stamped.
                if (!File.Exists(msiLogFile))
                    return;

                // The whole text is read once here for GetMsiInfo and UpdateResources; the file is
                // opened a second time below for the line scan.
                string fullContent = File.ReadAllText(msiLogFile);
                MsiInfoInstance.GetMsiInfo(fullContent);
                // A main engine return code of "0" or "3010" is reported as success: fixed NA
                // values are written and the method returns before any language setup, so EndTime
                // and TroubleshootInfoInstance keep their previous values.
                if (MsiInfoInstance.MainEngineReturnCode.Equals("0") || (MsiInfoInstance.MainEngineReturnCode.Equals("3010")))
                {
                    Console.WriteLine("No Errors Detected");
                    MsiErrorInfoInstance.ErrorCode = "0";
                    MsiErrorInfoInstance.Action = "NA";
                    MsiErrorInfoInstance.ActionData = "NA"; ;
                    MsiErrorInfoInstance.ActionDataInt = "0";
                    MsiErrorInfoInstance.ActionDataStr = "NA";
                    MsiErrorInfoInstance.ActionObjectCategory = Obrotro.MSILogAnalyzer.ObjectCategory.Other;
                    MsiErrorInfoInstance.ActionObjectInfo = "NA";
                    MsiErrorInfoInstance.ActionStartTime = MsiInfoInstance.MsiStartTime;
                    MsiErrorInfoInstance.FailingBinary = "NA";
                    // The success path reports Install whatever installationMode was passed in.
                    MsiErrorInfoInstance.TheInstallType = InstallType.Install; 
                    return;
                }

                // Cultures come from the language ids GetMsiInfo parsed; LoadResources then
                // rebuilds every token and UpdateResources may override four of them from the
                // log's last LangId, so these three calls must stay in this order.
                SwitchLanguage(MsiInfoInstance.MsiLogLanguageId, MsiInfoInstance.MsiProductLanguageId);
                LoadResources();
                UpdateResources(fullContent);

                StreamReader sr = new StreamReader(msiLogFile);
                // Each time a new action starts, the messages gathered so far are copied here
                // before the live lists are cleared; at the end these copies are placed ahead of
                // the failing action's messages.
                List<string> oldMsisMessages = new List<string>();
                List<string> oldUnknownMessages = new List<string>();
                string readline;
                // The loop stops at end of file or after the pass that sets isMsiReturnValueFound;
                // in that case the condition has already read the next line, which the second loop
                // handles first.
                while ((readline = sr.ReadLine()) != null && (!isMsiReturnValueFound))
                {
                    // Uses the parameter, not the static field. For these two sources the install
                    // type is re-derived from the server's command-line line: any "REMOVE" text
                    // means Remove, otherwise Install, so such a line replaces what
                    // installationMode gave, Upgrade included.
                    if (triggerSource == TriggerSource.CarisUploader || triggerSource == Obrotro.MSILogAnalyzer.TriggerSource.SmartCheck)
                    {
                        if (readline.Contains(LocalTokens.msiservertoken) && readline.Contains("Command Line:"))
                        {
                            if (readline.Contains("REMOVE"))
                                MsiErrorInfoInstance.TheInstallType = InstallType.Remove;
                            else
                                MsiErrorInfoInstance.TheInstallType = InstallType.Install;
                        }
                    }
                    // These product checks run on every line before the branching below, so a
                    // later match overwrites an earlier one; the ProductInfo name sits between
                    // "ProductName=" and ",PackageName" and is trimmed.
                    if (readline.Contains("Executing op: ProductInfo(ProductKey=") && readline.Contains("ProductName="))
                    {
                        MsiInfoInstance.ProductName = Util.FindToken(readline, "ProductName=", ",PackageName").Trim();
                    }
                    if (readline.Contains(LocalTokens.msipackageextractedtoken + " "))
                    {
                        MsiInfoInstance.ProductMsi = Util.FindToken(readline, LocalTokens.msipackageextractedtoken + " '", "'");
                    }
                    if (readline.Contains(LocalTokens.productVersion + " "))
                    {
                        // The version ends where stoptoken1 is directly followed by the product
                        // language label, both taken from the loaded cultures.
                        MsiInfoInstance.ProductVersion = Util.FindToken(readline, LocalTokens.productVersion + ": ", LocalTokens.stoptoken1 + LocalTokens.productLanguage);
                    }

                    // Continue marking turned the current action's 1603 into success, so its
                    // messages are copied to the old lists, the live lists and error fields are
                    // cleared and the action is forgotten. The marker text is fixed English, not a
                    // localized token, and because this is the first branch of the chain, such a
                    // line is not examined further.
                    if (!String.IsNullOrEmpty(lastKnownActionName) && readline.Contains(lastKnownActionName) && (readline.Contains("returned actual error code 1603 but will be translated to success due to continue marking")))
                    {
                        lastKnownActionName = "";
                        oldMsisMessages = new List<string>(MsiErrorInfoInstance.MsisMessages);
                        oldUnknownMessages = new List<string>(MsiErrorInfoInstance.UnknownMessages);
                        MsiErrorInfoInstance.UnknownMessages.Clear();
                        MsiErrorInfoInstance.MsisMessages.Clear();
                        MsiErrorInfoInstance.ErrorCode = "";
                        MsiErrorInfoInstance.Operation = "";
                        MsiErrorInfoInstance.ActionData = "";
                    }
                    else if ((readline.ToUpper(CultureInfo.CurrentCulture)).Contains(".MSI'"))
                    {
                        // The ".MSI'" test uses the current culture's uppercase; lines naming a
                        // package path only update ProductMsi and skip every action and error
                        // check below.
                        if (readline.Contains(LocalTokens.msipackageextractedtoken + ": "))
                        {
                            MsiInfoInstance.ProductMsi = Util.FindToken(readline, LocalTokens.msipackageextractedtoken + ": '", "'");
                        }
                        else if (readline.Contains(": " + LocalTokens.msipackagetrerievedtoken + ": "))
                        {
                            MsiInfoInstance.ProductMsi = Util.FindToken(readline, ": " + LocalTokens.msipackagetrerievedtoken + ": '", "'");
                        }
                    }
                    else
                    {
                        //This is added to catch preceding spaces
                        if (readline.Contains(LocalTokens.productName) && readline.Contains(LocalTokens.productVersion))
                        {

                            // The product name sits between the first ':' after the name token and
                            // prodstoptoken1, and +2 skips ": ". For example, if afterToken is ": Foo,
                            // ..." with the stop token at index 5, then colonIndex = 0 and Substring(2,
                            // 3) gives "Foo". Both the colon and the stop token must be present,
                            // or Substring throws.
                            int pstart = readline.IndexOf(LocalTokens.productName, StringComparison.CurrentCulture);
                            // The product-name token is searched with the current culture, and
                            // afterToken keeps everything after it, including the version label
                            // parsed next.
                            string afterToken = readline.Substring(pstart + LocalTokens.productName.Length);
                            int colonIndex = afterToken.IndexOf(":", StringComparison.CurrentCulture);
                            int stopIndex = afterToken.IndexOf(LocalTokens.prodstoptoken1, StringComparison.CurrentCulture);
                            MsiInfoInstance.ProductName = afterToken.Substring(colonIndex + 2, stopIndex - colonIndex - 2).Trim();

                            // The version is taken the same way from the text after the version
                            // label, which is searched only within the text that follows the
                            // product-name token, so the label must come after the name.
                            int pstart1 = afterToken.IndexOf(LocalTokens.productVersion, StringComparison.CurrentCulture);
                            afterToken = afterToken.Substring(pstart1 + LocalTokens.productVersion.Length);
                            colonIndex = afterToken.IndexOf(":", StringComparison.CurrentCulture);
                            stopIndex = afterToken.IndexOf(LocalTokens.prodstoptoken1, StringComparison.CurrentCulture);
                            MsiInfoInstance.ProductVersion = afterToken.Substring(colonIndex + 2, stopIndex - colonIndex - 2);
                        }
                        // A scheduled custom action records name, start time, target, type and
                        // data. The time is the text FindToken takes between ") [" and "]:", cut
                        // at its last ':'; for "10:15:30:123" that leaves "10:15:30", which
                        // DateTime.Parse reads with the current culture and today's date.
                        if (readline.Contains(LocalTokens.msicustomactionscheduletoken))
                        {
                            MsiActionDetails toAdd = new MsiActionDetails();
                            toAdd.ActionName = Util.FindToken(readline, LocalTokens.msicustomactionscheduletoken, ",");
                            string temps = Util.FindToken(readline, ") [", "]:");// time              
                            toAdd.ActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                            // Without a data token the target ends at ",)"; with one it ends just
                            // before "," plus the data token, so the data text never becomes part
                            // of the target.
                            if (!readline.Contains(LocalTokens.msicustomactiondatatoken))
                            {
                                toAdd.ActionTarget = Util.FindToken(readline, LocalTokens.msitargettoken, ",)");
                            }
                            else
                            {
                                toAdd.ActionTarget = Util.FindToken(readline, LocalTokens.msitargettoken, "," + LocalTokens.msicustomactiondatatoken);
                            }
                            toAdd.ActionType = Util.FindToken(readline, LocalTokens.msiactiontypetoken, ",");
                            //Tightly coupled action-data here. Be carefull about the vars used to calculśate strend and length
                            if (readline.Contains(LocalTokens.msicustomactiondatatoken))
                            {
                                // The data end marker is tried in this order: "')", then "\")",
                                // then ")"; the first one present anywhere in the line is used.
                                if (readline.Contains("')"))
                                {
                                    toAdd.ActionData = Util.FindToken(readline, LocalTokens.msicustomactiondatatoken + "=", "')");
                                }
                                else if (readline.Contains("\")")) //to get json compatible pattenr coz "all is ok'\")" throws an error
                                {
                                    toAdd.ActionData = Util.FindToken(readline, LocalTokens.msicustomactiondatatoken + "=", "\")");
                                }
                                else if (readline.Contains(")"))
                                {
                                    toAdd.ActionData = Util.FindToken(readline, LocalTokens.msicustomactiondatatoken + "=", ")");
                                }
                            }
                            // A line that neither ends with ')' nor contains "Target=" is treated
                            // as split and parked under the fixed key until a later "Target=" line
                            // completes it. Otherwise the entry is stored by target, replacing any
                            // earlier entry with the same target.
                            if (readline[readline.Length - 1] != ')' && !readline.Contains("Target="))
                            {
                                continueMarkingFound = true;
                                if (lastKnownActionDetails.ContainsKey("UnfinishedCustomActionSchedule"))
                                    lastKnownActionDetails["UnfinishedCustomActionSchedule"] = toAdd;
                                else
                                    lastKnownActionDetails.Add("UnfinishedCustomActionSchedule", toAdd);
                            }
                            else
                            {
                                if (lastKnownActionDetails.ContainsKey(toAdd.ActionTarget))
                                    lastKnownActionDetails[toAdd.ActionTarget] = toAdd;
                                else
                                    lastKnownActionDetails.Add(toAdd.ActionTarget, toAdd);
                            }
                        }
                        // Uses the non-short-circuit &, which gives the same result as && here.
                        // The parked entry takes its target and data from this line, is stored
                        // under that target and the temporary key is removed.
                        if (continueMarkingFound & readline.Contains("Target="))
                        {
                            continueMarkingFound = false;
                            MsiActionDetails mad = lastKnownActionDetails["UnfinishedCustomActionSchedule"];
                            if (!readline.Contains(LocalTokens.msicustomactiondatatoken))
                            {
                                mad.ActionTarget = Util.FindToken(readline, LocalTokens.msitargettoken, ",)");
                            }
                            else
                            {
                                mad.ActionTarget = Util.FindToken(readline, LocalTokens.msitargettoken, "," + LocalTokens.msicustomactiondatatoken);
                            }
                            //Tightly coupled action-data here. Be carefull about the vars used to calculate strend and length
                            if (readline.Contains(LocalTokens.msicustomactiondatatoken))
                            {
                                if (readline.Contains("')"))
                                {
                                    mad.ActionData = Util.FindToken(readline, LocalTokens.msicustomactiondatatoken + "=", "')");
                                }
                                else if (readline.Contains("\")")) //to get json compatible pattenr coz "all is ok'\")" throws an error
                                {
                                    mad.ActionData = Util.FindToken(readline, LocalTokens.msicustomactiondatatoken + "=", "\")");
                                }
                                else if (readline.Contains(")"))
                                {
                                    mad.ActionData = Util.FindToken(readline, LocalTokens.msicustomactiondatatoken + "=", ")");
                                }
                            }
                            if (lastKnownActionDetails.ContainsKey(mad.ActionTarget))
                                lastKnownActionDetails[mad.ActionTarget] = mad;
                            else
                                lastKnownActionDetails.Add(mad.ActionTarget, mad);
                            lastKnownActionDetails.Remove("UnfinishedCustomActionSchedule");
                        }
                        // Once a product error line has been seen, the first DisableRollback or
                        // RollbackInfo line sets isRollbackFound, which keeps the action,
                        // remote-call, executing-op and note branches below from replacing the
                        // failing action.
                        if (isMsiActionFailed)
                        {
                            if (readline.Contains(LocalTokens.msidisablerollbacktoken) || readline.Contains(LocalTokens.msirollbackinfotoken))
                            {
                                isRollbackFound = true;
                            }
                        }
                        // A server ActionStart line begins a new action: its name is the text
                        // between the first '=' and ',', its time comes from the bracket, and the
                        // live message lists are copied to the old lists and cleared, so later
                        // messages belong to this action.
                        if (!isRollbackFound && readline.Contains(LocalTokens.msiservertoken) && readline.Contains(LocalTokens.msiactionstartnametoken))
                        {

                            MsiActionDetails md = new MsiActionDetails();
                            md.ActionName = Util.FindToken(readline, "=", ",");
                            string temps = Util.FindToken(readline, ") [", "]:");// time              
                            md.ActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                            if (lastKnownActionDetails.ContainsKey(md.ActionName))
                                lastKnownActionDetails[md.ActionName] = md;
                            else
                                lastKnownActionDetails.Add(md.ActionName, md);
                            lastKnownActionName = Util.FindToken(readline, "=", ",");
                            temps = Util.FindToken(readline, ") [", "]:");// time              
                            lastKnownActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                            oldMsisMessages = new List<string>(MsiErrorInfoInstance.MsisMessages);
                            oldUnknownMessages = new List<string>(MsiErrorInfoInstance.UnknownMessages);
                            MsiErrorInfoInstance.UnknownMessages.Clear();
                            MsiErrorInfoInstance.MsisMessages.Clear();
                            MsiErrorInfoInstance.Operation = "";
                            MsiErrorInfoInstance.ErrorCode = "";
                        }
                        else if (!isRollbackFound && !readline.Contains(LocalTokens.msiservertoken) && readline.Contains(LocalTokens.actionstart))
                        {
                            // Client-side action starts, without the server token, take the name
                            // between ": " and the stop token; an unreadable time is ignored and
                            // the previous start time kept. This branch also empties
                            // lastKnownActionDetails, dropping every scheduled action recorded so
                            // far.
                            lastKnownActionName = Util.FindToken(readline, ": ", LocalTokens.stoptokennospace);
                            try
                            {
                                lastKnownActionStartTime = DateTime.Parse(Util.FindToken(readline, LocalTokens.actionstart + " ", ": "), CultureInfo.CurrentCulture);
                            }
                            catch (Exception)
                            {
                            }
                            oldMsisMessages = new List<string>(MsiErrorInfoInstance.MsisMessages);
                            oldUnknownMessages = new List<string>(MsiErrorInfoInstance.UnknownMessages);
                            MsiErrorInfoInstance.UnknownMessages.Clear();
                            MsiErrorInfoInstance.MsisMessages.Clear();
                            MsiErrorInfoInstance.Operation = "";
                            MsiErrorInfoInstance.ErrorCode = "";
                            lastKnownActionDetails.Clear();
                        }
                        else if (!isRollbackFound && readline.Contains(LocalTokens.msiservertoken) && readline.Contains(": " + LocalTokens.msiinvokingremotecustomactiontoken + ". "))
                        {
                            // A remote custom-action call sets Operation to the text after the
                            // entry-point token and the start time from the bracket. If the live
                            // unknown list holds an element equal to " ERROR " or the error token,
                            // both lists are first copied to the old lists; either way both are
                            // then cleared and ErrorCode reset.
                            MsiErrorInfoInstance.Operation = Util.FindToken(readline, LocalTokens.msientrypointtoken + ": ", null);
                            string temps = Util.FindToken(readline, ") [", "]:");// time              
                            MsiErrorInfoInstance.ActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);

                            if (MsiErrorInfoInstance.UnknownMessages.Contains(" ERROR ") || MsiErrorInfoInstance.UnknownMessages.Contains(LocalTokens.msierrortoken))
                            {
                                // These Unknown messages will come under the MSIS Custom action. Copy them to below lists for reference.
                                oldMsisMessages = new List<string>(MsiErrorInfoInstance.MsisMessages);
                                oldUnknownMessages = new List<string>(MsiErrorInfoInstance.UnknownMessages);
                            }
                            MsiErrorInfoInstance.UnknownMessages.Clear();
                            MsiErrorInfoInstance.MsisMessages.Clear();
                            MsiErrorInfoInstance.ErrorCode = "";
                        }
                        else if (!isMsiActionFailed && !isRollbackFound && readline.Contains(LocalTokens.msiservertoken) && readline.Contains(": " + LocalTokens.msiexeecutingoptoken + ": ") && !readline.Contains("Header(") && !readline.Contains("DialogInfo(") && !readline.Contains("RollbackInfo(") && !readline.Contains("End("))
                        {
                            // Server executing-op lines, except Header, DialogInfo, RollbackInfo
                            // and End, set Operation while no failure is known. For a
                            // CustomActionSchedule of the current action the target becomes
                            // Operation, which is later the key into lastKnownActionDetails; any
                            // other op contributes its name before '('.
                            if (readline.Contains("CustomActionSchedule(") && readline.Contains(lastKnownActionName) && readline.Contains("Target="))
                            {
                                if (!readline.Contains(LocalTokens.msicustomactiondatatoken))
                                {
                                    MsiErrorInfoInstance.Operation = Util.FindToken(readline, "Target=", ",)");
                                }
                                else
                                {
                                    MsiErrorInfoInstance.Operation = Util.FindToken(readline, "Target=", "," + LocalTokens.msicustomactiondatatoken);
                                }
                            }
                            else
                            {
                                MsiErrorInfoInstance.Operation = Util.FindToken(readline, LocalTokens.msiexeecutingoptoken + ": ", "(");
                            }
                            string temps = Util.FindToken(readline, ") [", "]:");// time              
                            MsiErrorInfoInstance.ActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                            MsiErrorInfoInstance.ErrorCode = "";
                        }
                        else if (!isRollbackFound && !isMsiReturnValueFound && readline.Contains(LocalTokens.msinotetoken) && !readline.Contains(LocalTokens.msinotetoken + " 2265") && !readline.Contains(LocalTokens.msinotetoken + " 2205") && !readline.Contains(LocalTokens.msinotetoken + " 2228") && !readline.Contains(LocalTokens.msiinstallerrollbacktoken) && !readline.Contains(LocalTokens.msiselectactiontoken))
                        {
                            // Note lines other than 2265, 2205, 2228 and the rollback or
                            // select-action notes set ErrorCode to the word after the note token
                            // and clear the unknown messages.
                            MsiErrorInfoInstance.ErrorCode = Util.FindToken(readline, LocalTokens.msinotetoken + " ", " ");
                            MsiErrorInfoInstance.UnknownMessages.Clear();//in case of success remove unknown failure messages
                        }
                        else
                        {
                            // Find logic for args issue failure.
                            if (!isMsiActionFailed && !readline.Contains(LocalTokens.msiservertoken) && !readline.Contains(LocalTokens.returnValue))
                            {
                                // While no failure is known, every non-server line without the
                                // return-value token is stored as an unknown message before it is
                                // tested for an error code.
                                MsiErrorInfoInstance.UnknownMessages.Add(readline);
                                string customActionText = LocalTokens.msicustomactiontoken + " " + lastKnownActionName;
                                string returnedCodeText = " " + LocalTokens.msireturnedactualerrorcodetoken + " ";
                                // For a "custom action X returned actual error code N" line naming
                                // the current action, N replaces the code unless N is "1603" and a
                                // code is already set. Example: with ErrorCode "5" and N "1603",
                                // "5" is kept. continue skips the rest of this line's handling.
                                if (readline.Contains(customActionText) && readline.Contains(returnedCodeText) && readline.Contains(LocalTokens.msinote2token))
                                {
                                    if (Util.FindToken(readline, returnedCodeText, LocalTokens.msinote2token) != "1603" || String.IsNullOrEmpty(MsiErrorInfoInstance.ErrorCode))
                                        MsiErrorInfoInstance.ErrorCode = Util.FindToken(readline, returnedCodeText, LocalTokens.msinote2token);
                                    continue;
                                }
                                else if ((readline.ToUpper(CultureInfo.CurrentCulture)).Contains(LocalTokens.msierrortoken) || ((readline.ToUpper(CultureInfo.CurrentCulture)).Contains("ERROR") && Util.FindErrorCode(readline) != "1603"))
                                {
                                    // Reached when the uppercase line contains the error token, or
                                    // contains "ERROR" and FindErrorCode gives something other
                                    // than "1603"; FindErrorCode is called again for the value
                                    // stored.
                                    MsiErrorInfoInstance.ErrorCode = Util.FindErrorCode(readline);
                                    continue;
                                }
                            }
                            // Server lines other than progress, note, DisableRollback policy and
                            // return-value lines are checked for product messages, which are
                            // stored as the text after "]: ".
                            if (readline.Contains(LocalTokens.msiservertoken) && !readline.Contains("ProgressTotal(Total") && !readline.Contains(": Note: ") && !readline.Contains("User policy value 'DisableRollback'") && !readline.Contains("Machine policy value 'DisableRollback'") && !readline.Contains(LocalTokens.returnValue))
                            {
                                if (readline.Contains(": " + LocalTokens.product + ": ") || readline.Contains(": Product: "))
                                {
                                    // "-- " plus the error2 token marks the failure: the text
                                    // between it and '.' becomes ErrorCode, and isMsiActionFailed
                                    // stops unknown-message collection and later executing-op
                                    // updates.
                                    if (readline.Contains("-- " + LocalTokens.error2))
                                    {
                                        MsiErrorInfoInstance.ErrorCode = Util.FindToken(readline, "-- " + LocalTokens.error2 + " ", ".");
                                        isMsiActionFailed = true;
                                        if (readline.Contains(LocalTokens.msicontactvendoractiontoken))
                                        {
                                            //Vendor Type action failed. Fetching failed actionname.
                                            lastKnownActionName = Util.FindToken(readline, LocalTokens.msicontactvendoractiontoken, ",");
                                            string temps = Util.FindToken(readline, ") [", "]:");// time              
                                            MsiErrorInfoInstance.ActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                                        }
                                        // Operation is the rest of the line after "command: " with
                                        // trailing spaces removed, or else the text after the
                                        // operation entry token up to ','.
                                        if (readline.Contains("command: "))
                                            MsiErrorInfoInstance.Operation = Util.FindToken(readline, "command: ", null).TrimEnd();
                                        else if (readline.Contains(LocalTokens.operationentrytoken))
                                            MsiErrorInfoInstance.Operation = Util.FindToken(readline, LocalTokens.operationentrytoken, ",");
                                    }
                                    // Without "]: " IndexOf gives -1, and the +3 then keeps the
                                    // line from index 2 onward.
                                    MsiErrorInfoInstance.MsisMessages.Add(readline.Substring(readline.IndexOf("]: ", StringComparison.CurrentCulture) + 3));
                                    continue;
                                }
                            }
                            // Before any failure, while an action is known, a line whose uppercase
                            // text has a space then the error token is kept as an MSIS message.
                            if (!isMsiActionFailed && !String.IsNullOrEmpty(lastKnownActionName) && (readline.ToUpper(CultureInfo.CurrentCulture)).Contains(" " + LocalTokens.msierrortoken))
                            {
                                MsiErrorInfoInstance.MsisMessages.Add(readline.Substring(readline.IndexOf("]: ", StringComparison.CurrentCulture) + 3));//This can be a problem. Keeping One Failure Detail for One Log
                            }
                            else
                            {
                                if (!String.IsNullOrEmpty(lastKnownActionName) && readline.Contains(lastKnownActionName) && (readline.Contains("returned actual error code 1603 but will be translated to success due to continue marking")))
                                {
                                    lastKnownActionName = "";
                                    oldMsisMessages = new List<string>(MsiErrorInfoInstance.MsisMessages);
                                    oldUnknownMessages = new List<string>(MsiErrorInfoInstance.UnknownMessages);
                                    MsiErrorInfoInstance.UnknownMessages.Clear();
                                    MsiErrorInfoInstance.MsisMessages.Clear();
                                    MsiErrorInfoInstance.ErrorCode = "";
                                    MsiErrorInfoInstance.Operation = "";
                                    MsiErrorInfoInstance.ActionData = "";
                                }
                                // A return-value-3 line ends the first loop. With no known action,
                                // the name is taken between ": " and ". " of this line and its
                                // time from the bracket; otherwise the next line is read and, if
                                // it is a debug error line, its code after the uppercase error
                                // token is stored and the line kept as an unknown message.
                                if (readline.Contains(LocalTokens.returnValue + " 3" + LocalTokens.stoptokennospace) ||
                                    readline.Contains(LocalTokens.returnValue + "\xA0: 3" + LocalTokens.stoptokennospace) ||
                                    readline.Contains(LocalTokens.returnValue + ": 3" + LocalTokens.stoptokennospace))
                                {
                                    isMsiReturnValueFound = true;
                                    if (String.IsNullOrEmpty(lastKnownActionName))
                                    {
                                        lastKnownActionName = Util.FindToken(readline, ": ", ". ");
                                        string temps = Util.FindToken(readline, ") [", "]:");// time              
                                        MsiErrorInfoInstance.ActionStartTime = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                                    }
                                    else
                                    {
                                        readline = sr.ReadLine();//debug error lines with action info
                                        if (readline.Contains(LocalTokens.msidebugerrortoken + " ") && readline.Contains(LocalTokens.msiexecutingactiontoken + " "))
                                        {
                                            MsiErrorInfoInstance.ErrorCode = Util.FindToken(readline.ToUpper(CultureInfo.CurrentCulture), ": " + LocalTokens.msierrortoken + " ", ": ");
                                            MsiErrorInfoInstance.UnknownMessages.Add(readline);
                                        }
                                    }
                                }
                                else if (readline.Contains(LocalTokens.msiclienttoken) && readline.Contains(LocalTokens.msimainenginethreadisreturningtoken + " "))
                                {
                                    // The client's main-engine return line sets
                                    // MainEngineReturnCode to the rest of the line after the
                                    // token.
                                    MsiInfoInstance.MainEngineReturnCode = Util.FindToken(readline, LocalTokens.msimainenginethreadisreturningtoken + " ", null);
                                }
                            }

                        }
                    }

                }
                // Second pass over the remaining lines, starting with the line already in
                // readline. It refreshes product name, version and msi path and the main engine
                // return code, and every line containing ") [" resets MsiEndTime, so the last such
                // line wins.
                while (readline != null)
                {
                    {
                        if (readline.Contains(LocalTokens.productName) && readline.Contains(LocalTokens.productVersion))
                        {
                            int pstart = readline.IndexOf(LocalTokens.productName, StringComparison.CurrentCulture);
                            string afterToken = readline.Substring(pstart + LocalTokens.productName.Length);
                            int colonIndex = afterToken.IndexOf(":", StringComparison.CurrentCulture);
                            int stopIndex = afterToken.IndexOf(LocalTokens.prodstoptoken1, StringComparison.CurrentCulture);
                            MsiInfoInstance.ProductName = afterToken.Substring(colonIndex + 2, stopIndex - colonIndex - 2).Trim();

                            int pstart1 = afterToken.IndexOf(LocalTokens.productVersion, StringComparison.CurrentCulture);
                            afterToken = afterToken.Substring(pstart1 + LocalTokens.productVersion.Length);//patch for an extra ':' for bad format log files
                            colonIndex = afterToken.IndexOf(":", StringComparison.CurrentCulture);
                            stopIndex = afterToken.IndexOf(LocalTokens.prodstoptoken1, StringComparison.CurrentCulture);
                            MsiInfoInstance.ProductVersion = afterToken.Substring(colonIndex + 2, stopIndex - colonIndex - 2);
                        }
                        if (readline.Contains(LocalTokens.msipackageextractedtoken + " "))
                        {
                            MsiInfoInstance.ProductMsi = Util.FindToken(readline, LocalTokens.msipackageextractedtoken + " '", "'");
                        }
                        if (readline.Contains(LocalTokens.msiclienttoken) && readline.Contains(LocalTokens.msimainenginethreadisreturningtoken + " "))
                        {
                            MsiInfoInstance.MainEngineReturnCode = Util.FindToken(readline, LocalTokens.msimainenginethreadisreturningtoken + " ", null);
                        }
                        if (readline.Contains(") ["))
                        {
                            string temps = Util.FindToken(readline, ") [", "]:");// time              
                            DateTime tempsDate = DateTime.Parse(temps.Substring(0, temps.LastIndexOf(":", StringComparison.CurrentCulture)), CultureInfo.CurrentCulture);
                            // Only hour, minute and second come from the log line; the date is
                            // taken from MsiStartTime and the kind marked Utc without conversion.
                            // Example: a line time of 14:02:07 gives the start date at 14:02:07.
                            MsiInfoInstance.MsiEndTime = new DateTime(MsiInfoInstance.MsiStartTime.Year, MsiInfoInstance.MsiStartTime.Month, MsiInfoInstance.MsiStartTime.Day,
                                                                      tempsDate.Hour, tempsDate.Minute, tempsDate.Second, DateTimeKind.Utc);
                        }
                    }
                    readline = sr.ReadLine();
                }
                // Read after both passes, so FailingBinary is the last msi path found anywhere in
                // the log.
                MsiErrorInfoInstance.FailingBinary = MsiInfoInstance.ProductMsi;
                // Operation doubles as the lookup key: when it names a recorded target or action,
                // that entry's data, name and start time replace the values gathered during the
                // scan.
                if (lastKnownActionDetails.Count > 0 && MsiErrorInfoInstance.Operation != null && lastKnownActionDetails.ContainsKey(MsiErrorInfoInstance.Operation))
                {
                    MsiErrorInfoInstance.ActionData = lastKnownActionDetails[MsiErrorInfoInstance.Operation].ActionData;
                    MsiErrorInfoInstance.Action = lastKnownActionDetails[MsiErrorInfoInstance.Operation].ActionName;
                    MsiErrorInfoInstance.ActionStartTime = lastKnownActionDetails[MsiErrorInfoInstance.Operation].ActionStartTime;
                }
                // Only a log that reached the return-value-3 line gets the detailed resolution;
                // otherwise a main engine code of "0" is reported as no error and any other code
                // keeps whatever ErrorCode the scan produced.
                if (isMsiReturnValueFound)
                {
                    string ActionObjectInfo = "Unknown";
                    bool isErrorCodeResolved = false;
                    // Refines a generic code from the unknown messages. For "1603", a message with
                    // the error token between spaces is cut after the token and passed through
                    // ProcessPaths; if it contains "0X", FindErrorCode's result replaces the code
                    // and the loop stops, otherwise FindErrorCode on its first 25 characters
                    // replaces the code unless it gives "Unknown" or "1603". A code of "Unknown"
                    // is replaced the 25-character way.
                    foreach (string unknownmessage in MsiErrorInfoInstance.UnknownMessages)
                    {
                        if (!isErrorCodeResolved && unknownmessage.ToUpper(CultureInfo.CurrentCulture).Contains(" " + LocalTokens.msierrortoken + " ") && MsiErrorInfoInstance.ErrorCode == "1603")
                        {
                            string Secondary_error = Util.FindToken(unknownmessage.ToUpper(CultureInfo.CurrentCulture), " " + LocalTokens.msierrortoken, null);
                            Secondary_error = Util.ProcessPaths(Secondary_error);
                            if (Secondary_error.ToUpper(CultureInfo.CurrentCulture).Contains("0X"))
                            {
                                MsiErrorInfoInstance.ErrorCode = Util.FindErrorCode(Secondary_error);
                                isErrorCodeResolved = true;
                                break;
                            }
                            else
                            {
                                // Math.Min keeps the cut inside a string shorter than 25
                                // characters, so FindErrorCode only sees the start of the message.
                                Secondary_error = Secondary_error.Substring(0, Math.Min(25, Secondary_error.Length));
                                ActionObjectInfo = Util.FindErrorCode(Secondary_error);
                                if (ActionObjectInfo != "Unknown" && ActionObjectInfo != "1603")
                                {
                                    MsiErrorInfoInstance.ErrorCode = ActionObjectInfo;
                                }
                            }
                        }
                        else if (unknownmessage.ToUpper(CultureInfo.CurrentCulture).Contains(" " + LocalTokens.msierrortoken + " ") && MsiErrorInfoInstance.ErrorCode == "Unknown")
                        {
                            string Secondary_error = Util.FindToken(unknownmessage.ToUpper(CultureInfo.CurrentCulture), " " + LocalTokens.msierrortoken + " ", null);
                            Secondary_error = Util.ProcessPaths(Secondary_error);
                            Secondary_error = Secondary_error.Substring(0, Math.Min(25, Secondary_error.Length));
                            MsiErrorInfoInstance.ErrorCode = Util.FindErrorCode(Secondary_error);
                        }
                        // This fallback sits inside the loop, so when there are no unknown
                        // messages an empty ErrorCode stays empty.
                        if (String.IsNullOrEmpty(MsiErrorInfoInstance.ErrorCode))
                            MsiErrorInfoInstance.ErrorCode = MsiInfoInstance.MainEngineReturnCode;
                    }
                    // Action is the name recorded for Operation when one exists, otherwise the
                    // last action seen; the start time follows the same choice.
                    if (MsiErrorInfoInstance.Operation != null)
                    {
                        if (lastKnownActionDetails.ContainsKey(MsiErrorInfoInstance.Operation))
                        {
                            MsiErrorInfoInstance.Action = lastKnownActionDetails[MsiErrorInfoInstance.Operation].ActionName;
                            MsiErrorInfoInstance.ActionStartTime = lastKnownActionDetails[MsiErrorInfoInstance.Operation].ActionStartTime;
                        }
                        else
                        {
                            MsiErrorInfoInstance.Action = lastKnownActionName;
                            MsiErrorInfoInstance.ActionStartTime = lastKnownActionStartTime;
                        }
                    }
                    else
                    {
                        MsiErrorInfoInstance.Action = lastKnownActionName;
                        MsiErrorInfoInstance.ActionStartTime = lastKnownActionStartTime;
                    }
                    // Surrounding spaces are removed because Action is passed to
                    // IdentifyActionObjectCategory, where a file name equal to it is not reported.
                    MsiErrorInfoInstance.Action = MsiErrorInfoInstance.Action.Trim();
                    // k holds the index of the message after the current one, so a stack trace can
                    // read the lines that follow the line that matched.
                    int k = 0;
                    foreach (string unknownmessage in MsiErrorInfoInstance.UnknownMessages)
                    {
                        k++;
                        // IdentifyActionObjectCategory reads and writes the static slots, so each
                        // call is bracketed by seeding them from MsiErrorInfoInstance and copying
                        // the results back; a message that matches nothing leaves the previous
                        // result in place.
                        ActionObjectInfoInstance = MsiErrorInfoInstance.ActionObjectInfo;
                        ObjectCategoryInstance = MsiErrorInfoInstance.ActionObjectCategory;
                        IdentifyActionObjectCategory(unknownmessage, MsiErrorInfoInstance.ErrorCode, MsiErrorInfoInstance.Action); // input, outputs actionobjectcategory and actionobjectinfo
                        MsiErrorInfoInstance.ActionObjectInfo = ActionObjectInfoInstance;
                        MsiErrorInfoInstance.ActionObjectCategory = ObjectCategoryInstance;
                        // After a stack-trace match, the following messages are appended to
                        // ActionObjectInfo with ';', each cut after its first space searched from
                        // index 1, until a line containing "End of inner exception stack trace", a
                        // line starting or ending with "---", or the end of the list. Example: "
                        // at A.B()" trims to "at A.B()" and appends ";A.B()". The outer loop then
                        // stops.
                        if (MsiErrorInfoInstance.ActionObjectCategory == ObjectCategory.StackTrace)
                        {
                            String unknownline = k < MsiErrorInfoInstance.UnknownMessages.Count ? MsiErrorInfoInstance.UnknownMessages[k].Trim() : "";
                            while (k < MsiErrorInfoInstance.UnknownMessages.Count && !unknownline.Contains("End of inner exception stack trace") && !unknownline.StartsWith("---", StringComparison.Ordinal))
                            {
                                if (!unknownline.EndsWith("---", StringComparison.Ordinal))
                                {
                                    MsiErrorInfoInstance.ActionObjectInfo = MsiErrorInfoInstance.ActionObjectInfo + ";" + unknownline.Substring((unknownline.IndexOf(" ", Math.Min(1, unknownline.Length), StringComparison.CurrentCulture)) + 1);
                                    if (((k + 1) < MsiErrorInfoInstance.UnknownMessages.Count))
                                    {
                                        unknownline = MsiErrorInfoInstance.UnknownMessages[k + 1].Trim();
                                        k++;
                                    }
                                    else
                                        break;
                                }
                                else
                                    break;
                            }
                            break;
                        }
                        else if (MsiErrorInfoInstance.ActionObjectCategory == ObjectCategory.Registry)
                        {
                            // A registry match also stops the scan, so the first registry key
                            // among the unknown messages is kept; the MSIS messages and ActionData
                            // checked below can still overwrite it.
                            break;
                        }
                    }
                    // MSIS messages are classified after the unknown messages and ActionData last,
                    // so a later match replaces an earlier one.
                    foreach (string msisMessage in MsiErrorInfoInstance.MsisMessages)
                    {
                        ActionObjectInfoInstance = MsiErrorInfoInstance.ActionObjectInfo;
                        ObjectCategoryInstance = MsiErrorInfoInstance.ActionObjectCategory;
                        IdentifyActionObjectCategory(msisMessage, MsiErrorInfoInstance.ErrorCode, MsiErrorInfoInstance.Action); // input, outputs actionobjectcategory and actionobjectinfo
                        MsiErrorInfoInstance.ActionObjectInfo = ActionObjectInfoInstance;
                        MsiErrorInfoInstance.ActionObjectCategory = ObjectCategoryInstance;
                    }
                    if (!String.IsNullOrEmpty(MsiErrorInfoInstance.ActionData))
                    {
                        ActionObjectInfoInstance = MsiErrorInfoInstance.ActionObjectInfo;
                        ObjectCategoryInstance = MsiErrorInfoInstance.ActionObjectCategory;
                        IdentifyActionObjectCategory(MsiErrorInfoInstance.ActionData, MsiErrorInfoInstance.ErrorCode, MsiErrorInfoInstance.Action); // input, outputs actionobjectcategory and actionobjectinfo
                        MsiErrorInfoInstance.ActionObjectInfo = ActionObjectInfoInstance;
                        MsiErrorInfoInstance.ActionObjectCategory = ObjectCategoryInstance;
                    }
                    // This section copies actual failure messages under the 1603 errors for better reference
                    oldMsisMessages.AddRange(MsiErrorInfoInstance.MsisMessages);
                    // The merged lists hold the previous action's messages first and then the
                    // failing action's.
                    oldUnknownMessages.AddRange(MsiErrorInfoInstance.UnknownMessages);
                    MsiErrorInfoInstance.MsisMessages = oldMsisMessages;
                    MsiErrorInfoInstance.UnknownMessages = oldUnknownMessages;
                }
                else if (MsiInfoInstance.MainEngineReturnCode == "0")
                {
                    // Reached only when no return-value-3 line was found; any other main engine
                    // code leaves ErrorCode as the scan set it.
                    MsiErrorInfoInstance.ErrorCode = "0";
                    Console.WriteLine("No Errors Detected");
                }
                // Closing releases the handle opened for the line-by-line scan; the earlier
                // ReadAllText call needed no reader.
                if (sr != null)
                {
                    sr.Close();
                }
                // Any non-empty code is sent to ErrorTroubleshooter. The stack-trace case also
                // passes the category and object info; every other case passes only the msi path,
                // code, action and operation.
                if (!String.IsNullOrEmpty(MsiErrorInfoInstance.ErrorCode))
                {
                    ErrorTroubleshooter errTrblShtr = new ErrorTroubleshooter();
                    if (MsiErrorInfoInstance.ActionObjectCategory == ObjectCategory.StackTrace)  // Log contains stacktrace
                    {
                        MsiErrorInfo msiErrorInfoPrev = new MsiErrorInfo(MsiInfoInstance.ProductMsi, MsiErrorInfoInstance.ErrorCode, MsiErrorInfoInstance.Action, MsiErrorInfoInstance.Operation, MsiErrorInfoInstance.ActionObjectCategory, MsiErrorInfoInstance.ActionObjectInfo);
                        TroubleshootInfoInstance = errTrblShtr.FindResolution(msiErrorInfoPrev);
                    }
                    else
                    {
                        MsiErrorInfo msiErrorInfoPrev = new MsiErrorInfo(MsiInfoInstance.ProductMsi, MsiErrorInfoInstance.ErrorCode, MsiErrorInfoInstance.Action, MsiErrorInfoInstance.Operation);
                        TroubleshootInfoInstance = errTrblShtr.FindResolution(msiErrorInfoPrev);
                    }
                }
                // The code that adds date to starttime format
                DateTime tempDateTime = MsiErrorInfoInstance.ActionStartTime;// Edit start time to add date
                // ActionStartTime keeps its time of day but takes MsiStartTime's date and is
                // marked Utc; a lastKnownActionStartTime never updated from its default becomes
                // midnight of that date.
                MsiErrorInfoInstance.ActionStartTime = new DateTime(MsiInfoInstance.MsiStartTime.Year, MsiInfoInstance.MsiStartTime.Month, MsiInfoInstance.MsiStartTime.Day,
                                                          tempDateTime.Hour, tempDateTime.Minute, tempDateTime.Second, DateTimeKind.Utc);

                EndTime = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
        }


        // Function to identify Action Object Category for 1603 errors on install
        public static void IdentifyActionObjectCategory(string sourceInput, String errorCode, String actionName)
        {
            // Classifies one message and writes the result to ObjectCategoryInstance and
            // ActionObjectInfoInstance; nothing is returned. A registry path wins over everything;
            // otherwise errorCode picks the patterns. Branches that find nothing leave both slots
            // untouched, and the "26402" branch sets only the info, keeping the category the
            // caller seeded.
            lock (lockObject)
            {
                // Identify from registry - Muliple 1603 errors
                string pattern = @"(HKLM|HKEY_|HKCU|HKCR|HKU|HKCC)([^\/\:\*\?\<\>\""\| \""',]+(\\){0,1})+";
                // A hive prefix followed by runs of any characters except / : * ? < > " | space '
                // and comma; the backslash is allowed, so a whole key path matches. The first
                // match is kept with dots trimmed from both ends, so "HKLM\Software\X." gives
                // "HKLM\Software\X". The match is case-sensitive.
                var matches = Regex.Matches(sourceInput, pattern);
                if (matches.Count >= 1)
                {
                    ObjectCategoryInstance = ObjectCategory.Registry;
                    ActionObjectInfoInstance = matches[0].Value;
                    char[] charsToTrim = { '.' };
                    ActionObjectInfoInstance = ActionObjectInfoInstance.Trim(charsToTrim);
                }

                else
                {
                    switch (errorCode)
                    {
                        // Identify Driver from msi log when 1603 due to PTDrÃ­ver failure
                        case "26402":
                            if (sourceInput.Contains(errorCode))
                            {
                                // Takes the first alphanumeric word after whitespace that follows
                                // the fixed number in the lookbehind.
                                pattern = @"(?<=-2147022651)(\s+)([a-zA-Z0-9]+)";
                                matches = Regex.Matches(sourceInput, pattern);
                                if (matches.Count >= 1)
                                {
                                    ActionObjectInfoInstance = matches[0].Value.Trim();
                                }
                            }
                            break;

                        // Identify File from msi log when MSI returns 1721
                        case "1721":
                            // For "1721" no check that the message contains the code: the first
                            // run of letters, dots, double quotes, spaces, underscores and
                            // apostrophes after "command: " becomes the File object, so a digit or
                            // backslash ends it.
                            pattern = @"(?<=command: )([a-zA-Z.\"" _']+)";
                            matches = Regex.Matches(sourceInput, pattern);
                            if (matches.Count >= 1)
                            {
                                ObjectCategoryInstance = ObjectCategory.File;
                                ActionObjectInfoInstance = matches[0].Value.Trim();
                            }
                            break;

                        // Identify File from msi log when MSI returns 2753
                        case "2753":
                            if (sourceInput.Contains(errorCode))
                            {
                                // For "2753", the first run of letters, digits, underscores and
                                // dots after "File '" becomes the File object.
                                pattern = @"(?<=File ')([a-zA-Z0-9_.]+)";
                                matches = Regex.Matches(sourceInput, pattern);
                                if (matches.Count >= 1)
                                {
                                    ObjectCategoryInstance = ObjectCategory.File;
                                    ActionObjectInfoInstance = matches[0].Value.Trim();
                                }
                            }
                            break;

                        // Identify Stack trace from MSI log.
                        default:
                            // A " --->" marker means an exception chain. The text after it is the
                            // object unless a path under Obrotro is found.
                            if (sourceInput.Contains(" --->"))
                            {
                                ObjectCategoryInstance = ObjectCategory.StackTrace;
                                ActionObjectInfoInstance = sourceInput.Substring(sourceInput.IndexOf(" --->", StringComparison.CurrentCulture) + " --->".Length).Trim();
                                // When a path under the folder named in the pattern is found, it
                                // replaces the exception text: the match is cut at the first space
                                // after its last backslash, so "<folder>\Bin\tool.exe failed"
                                // gives "<folder>\Bin\tool.exe". The pattern always has a
                                // backslash after the folder, so the split index is never
                                // negative.
                                pattern = @"(Obrotro\\[^\\\/\:\*\?\<\>\""\|]+(\\){0,1})+([^\\\/\:\*\?\<\>\""\|\""',]+(\\){0,1})+";
                                matches = Regex.Matches(sourceInput, pattern);
                                if (matches.Count >= 1)
                                {
                                    string match = matches[0].Value;
                                    int split = match.LastIndexOf("\\", StringComparison.CurrentCulture);
                                    int splitEnd = match.IndexOf(" ", split, StringComparison.CurrentCulture);
                                    if (splitEnd > 0)
                                        ActionObjectInfoInstance = match.Substring(0, splitEnd);
                                    else
                                        ActionObjectInfoInstance = match;
                                    // Four digit groups separated by any single character ('.' is
                                    // unescaped); the first such run anywhere in the message is
                                    // replaced by "X.X.X.X" in the info, which changes it only
                                    // when the same text appears there.
                                    pattern = @"([0-9]){1,}(.)([0-9]){1,}(.)([0-9]){1,}(.)([0-9]){1,}";
                                    matches = Regex.Matches(sourceInput, pattern);
                                    if (matches.Count >= 1)
                                    {
                                        ActionObjectInfoInstance = ActionObjectInfoInstance.Replace(matches[0].Value, "X.X.X.X");
                                    }

                                }
                                break;
                            }
                            else
                            {
                                // Identify Binary from path, for all other errors.
                                pattern = @"(Obrotro\\[^\\\/\:\*\?\<\>\""\|]+(\\){0,1})+([^\\\/\:\*\?\<\>\""\|\""',]+(\\){0,1})+";
                                // Same path rule as the stack-trace branch, but the category
                                // becomes File and no version masking is done.
                                matches = Regex.Matches(sourceInput, pattern);
                                if (matches.Count >= 1)
                                {
                                    ObjectCategoryInstance = ObjectCategory.File;
                                    string match = matches[0].Value;
                                    int split = match.LastIndexOf("\\", StringComparison.CurrentCulture);
                                    int splitEnd = match.IndexOf(" ", split, StringComparison.CurrentCulture);
                                    if (splitEnd > 0)
                                        ActionObjectInfoInstance = match.Substring(0, splitEnd);
                                    else
                                        ActionObjectInfoInstance = match;
                                }
                                else
                                {
                                    // Identify Path containg Windows** when above matching fails for some error messages. 
                                    string tempPath = "";
                                    // The first path under Windows is remembered only to exclude
                                    // file names that appear inside it.
                                    pattern = @"(Windows\\[^\\\/\:\*\?\<\>\""\|]+(\\){0,1})+([^\\\/\:\*\?\<\>\""\| \""',]+(\\){0,1})+";
                                    matches = Regex.Matches(sourceInput, pattern);
                                    if (matches.Count >= 1)
                                    {
                                        tempPath = matches[0].Value;
                                    }

                                    // Candidate file names: letters, digits and dots, a dot, then
                                    // a 3 to 4 letter extension, preceded by an apostrophe,
                                    // backslash, double quote, space or '|'. Example: "open
                                    // 'setup.exe'" gives "setup.exe". Matches are checked in
                                    // order.
                                    pattern = @"(?<=['|\\|""| ])([a-zA-Z0-9.])+(\.)+([a-zA-Z]){3,4}";
                                    matches = Regex.Matches(sourceInput, pattern);
                                    if (matches.Count >= 1)
                                    {
                                        foreach (Match match in matches)
                                        {
                                            // A ".tmp" candidate ends the method at once, leaving
                                            // both slots as the caller seeded them even if later
                                            // candidates would qualify.
                                            if (match.Value.Contains(".tmp"))
                                                return;
                                            // The first name that is neither inside the Windows
                                            // path nor equal to the action name becomes the File
                                            // object and the method returns, so the service search
                                            // below runs only when no candidate qualifies.
                                            if (String.IsNullOrEmpty(tempPath) || !(tempPath.Contains(match.Value)))
                                            {
                                                if (!(match.Value).Equals(actionName))
                                                {
                                                    ObjectCategoryInstance = ObjectCategory.File;
                                                    ActionObjectInfoInstance = match.Value;
                                                    return;
                                                }
                                            }
                                        }
                                    }

                                    // Idetifying all services here. Pattern matching for Unistack, Python, Unikernel, PVS Vhost** svc
                                    pattern = @"(?<=')(\w|\s)+(?=')|(?<='| )([a-zA-Z]+)(svc|Svc|SVC)";
                                    // The first quoted run of word characters and spaces, or a
                                    // word ending in svc, Svc or SVC after an apostrophe or space,
                                    // is reported as a Service. Example: "Service 'Spooler'
                                    // failed" gives "Spooler".
                                    matches = Regex.Matches(sourceInput, pattern);
                                    if (matches.Count >= 1)
                                    {

                                        ObjectCategoryInstance = ObjectCategory.Service;
                                        ActionObjectInfoInstance = matches[0].Value;
                                    }
                                }
                                break;
                            }
                    }
                }
            }
        }

        //To Generate analysis output for future debugging.
        public static void GenerateAnalysisOutput(String input)
        {
            // Writes input unchanged into a Reports folder under the current working directory,
            // named with the local time as HHmmss; two calls within the same second write the same
            // file name, and the later text replaces the earlier.
            string json = input;
            if (!Directory.Exists(".\\Reports"))
                Directory.CreateDirectory(".\\Reports");
            System.IO.File.WriteAllText(".\\Reports\\MsiLogAnalyerCheckOutput_" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture) + ".json", json.ToString());
        }
        #endregion
    }
}
