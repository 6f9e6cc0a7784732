/*
 * Holds the MSI log words that the parser matches as static fields, so one copy is shared by the
 * whole process. Every field except msiexecutingactiontoken starts as null and stays null until it
 * is assigned, so code that reads them before they are filled sees null. A later load for another
 * culture overwrites the values for every reader at once.
 */
namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// The MSI log words the parser looks for, in the log's language. MsiLogAnalyzer.LoadResources
    /// fills them from the Resources table for the chosen culture.
    /// </summary>
    public static class LocalTokens
    {
        /// <summary>
        /// These are public fields rather than properties or constants, so any code in the process
        /// can assign them. Nothing here checks that a value is set, non-empty or different from
        /// another field.
        /// </summary>
        public static string productName;
        public static string productVersion;
        public static string productLanguage;
        public static string returnValue;
        public static string product;
        public static string error2;
        public static string stoptoken0;
        public static string stoptoken1;
        public static string stoptokennospace;
        public static string actionstart;
        public static string msiservertoken;
        public static string msipackageextractedtoken;
        public static string msipackagetrerievedtoken;
        public static string msicustomactionscheduletoken;
        public static string msitargettoken;
        public static string msiactiontypetoken;
        public static string msicustomactiondatatoken;
        public static string msidisablerollbacktoken;
        public static string msirollbackinfotoken;
        public static string msiactionstartnametoken;
        public static string msiinvokingremotecustomactiontoken;
        public static string msientrypointtoken;
        public static string msiexeecutingoptoken;
        public static string msinotetoken;
        public static string msinote2token;
        public static string msierrortoken;
        public static string msicustomactiontoken;
        public static string msireturnedactualerrorcodetoken;
        public static string msiselectactiontoken;
        public static string msiinstallerrollbacktoken;
        public static string msicontactvendoractiontoken;
        public static string msiclienttoken;
        public static string msidebugerrortoken;
        public static string msimainenginethreadisreturningtoken;
        public static string prodstoptoken1;
        public static string operationentrytoken;
        /// <summary>
        /// Like the fields above, this has no initial value, unlike msiexecutingactiontoken below.
        /// </summary>
        public static string xmlSchema;
        // Not in the Resources table: the words of the "DEBUG: Error 2896: Executing action X failed." line.
        public static string msiexecutingactiontoken = "Executing action";
    }
}
