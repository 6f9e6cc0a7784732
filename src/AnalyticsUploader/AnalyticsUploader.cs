namespace Obrotro.MetaInstaller.Analytics
{
    using System;
    using System.IO;
    using System.Linq;
    using Obrotro.MetaInstaller.Analytics.ColdFire;

    /// <summary>
    /// Uploads the last setup session: "AnalyticsUploader" posts it, "AnalyticsUploader -optout" sends nothing.
    /// Exit code 0 when it was posted (or opted out), 1 when there is no session to send or the post failed.
    /// </summary>
    public static class AnalyticsUploader
    {
        public static int Main(string[] args)
        {
            if (args.Contains("-optout", StringComparer.OrdinalIgnoreCase))
            {
                return 0;
            }

            var parser = new DataParser();
            string session = parser.GetSessionDirs()?.OrderBy(Directory.GetLastWriteTimeUtc).LastOrDefault();
            string json = session == null ? null : parser.GetSessionBundle<object>(session);
            if (json == null)
            {
                global::System.Console.Error.WriteLine("No telemetry session under " + parser.Location);
                return 1;
            }

            UploadDelegate upload = AnalyticsUploadClient.UploadAnonymously;
            try
            {
                global::System.Console.WriteLine(upload(json));
                return 0;
            }
            catch (Exception ex)
            {
                global::System.Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
