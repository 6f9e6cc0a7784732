using System.Diagnostics;
using System.ComponentModel;
using Obrotro.Diagnostics;
using Trace = Obrotro.Diagnostics.Trace;

namespace Obrotro.UPM.Wmi
{
    #region Tracing

    /// <summary>
    /// A class for tracing.
    /// </summary>
    [TracingModule(moduleName: "UPM_WMI", moduleGuid: "29E1B66B-7BD1-44D7-9AD6-065902662048")]
    [RunInstaller(true)]
    public class Cdf : TraceModule
    {


        /// <summary>
        /// One static Trace is built per type and shared through the property below, so all helpers
        /// write to the same UPM_WMI module.
        /// </summary>
        private static Trace c_trace = new Trace(typeof(Cdf));
        /// <summary>
        /// Gets the CDF trace instance.
        /// </summary>
        public static Trace Trace
        {
            get
            {
                return c_trace;
            }
        }

    }

    #endregion
}
