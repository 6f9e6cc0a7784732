namespace Obrotro.MetaInstaller.Analytics
{
    using System;

    /// <summary>
    /// Where the setup engine keeps its telemetry: one tmd.&lt;session&gt; folder per session, the folder that the
    /// uploader's DataParser (013) reads.
    /// </summary>
    public static class DefaultContext
    {
        public static string TelemetryRoot =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Obrotro\\CTQs\\", "metainstaller.tmd\\");
    }
}
