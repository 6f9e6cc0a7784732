/*
 * AppVLogSource builds the log source module that AppVLog, a static helper based on
 * StaticLogHelper, writes to; the private constructor keeps AppVLog from being instantiated.
 */
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;

namespace Obrotro.VirtApp.Vda.Launcher {
    public sealed class AppVLogSource: IStaticLogHelperFactory {
        #region IStaticLogHelperFactory Members
        public IFmaLog BuildFmaLog() {
            return new LogSourceModule("GALRETIA_EXE_VirtAppLauncher", @"87CBB5A6-45CE-4145-9D43-DF4205C6C632");
        }
        #endregion
    }
    public class AppVLog: StaticLogHelper<AppVLogSource> {
        private AppVLog() {
        }
    }
}
/*********************** End of File ************************/
