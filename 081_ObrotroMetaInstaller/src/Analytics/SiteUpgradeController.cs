namespace Obrotro.MetaInstaller.Analytics
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Collects the result of the pre-upgrade site tests into a SiteUpgradeDC and uploads it.
    /// </summary>
    public static class SiteUpgradeController
    {
        private static SiteUpgradeDC data = new SiteUpgradeDC();

        public static bool IsProcessingDone { get; set; }

        /// <summary>
        /// Whether the site-test telemetry of this run has been sent.
        /// </summary>
        public static bool IsResultUploaded { get; private set; }

        /// <summary>
        /// Drops the site-test telemetry gathered so far.
        /// </summary>
        public static void ClearData() => data = new SiteUpgradeDC();

        public static void Init()
        {
            data = new SiteUpgradeDC
            {
                Sid = Session.Controller.SessionGuid,
                ComputerSystemUid = EnvironmentTools.GetComputerSystemUid(),
                CryptoMachineUid = EnvironmentTools.GetCryptoMachineUid(),
                TimeStart = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                BaseVersion = MetaInstallerComponent.GetMediaVersion(false).ToString()
            };
            IsProcessingDone = false;
        }

        public static void SetSiteGuid(string siteGuid) => data.SiteGuid = siteGuid;

        public static void SetControllerVersion(string version) => data.ControllerSrcVersion = version;

        public static void SetTestResult(string result) => data.TestResult = result;

        public static void SetIgnoreReason(string reason) => data.IgnoreReason = reason;

        public static string GetIgnoreReason() => data.IgnoreReason ?? string.Empty;

        public static bool IsPass() => data.TestResult == "Pass";

        public static void SetTestResultMetrics(int total, int passed, int failed, int warnings, int notRun)
        {
            data.TotalTestCount = total;
            data.SuccessfullCount = passed;
            data.FailedCount = failed;
            data.WarningCount = warnings;
            data.NotRunCount = notRun;
        }

        public static void SetTestResults(string failedTests, string notRunTests, string warningTests)
        {
            data.FailedTests = failedTests;
            data.NotRunTests = notRunTests;
            data.WarningTests = warningTests;
        }

        public static void Finish() => data.TimeEnd = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        public static void UploadSiteUpgradeTelemetry()
        {
            try
            {
                Finish();
                AnalyticsUploadClient.UploadAnonymously(JsonSerialiser.ToJson(data));
                IsResultUploaded = true;
            }
            catch (Exception ex)
            {
                Log.TraceErr("Site upgrade telemetry was not uploaded: {0}", ex.Message);
            }
        }
    }
}
