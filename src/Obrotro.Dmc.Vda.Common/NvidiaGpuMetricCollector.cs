namespace Obrotro.Dmc.Vda.Common
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The NVIDIA GPU's figures, read through the NVIDIA management library (nvml). A GPU is available when
    /// that library is there and starts; else the GPU commands answer that there is none.
    /// </summary>
    public sealed class NvidiaGpuMetricCollector
    {
        private static readonly Lazy<NvidiaGpuMetricCollector> instance = new Lazy<NvidiaGpuMetricCollector>(() => new NvidiaGpuMetricCollector());

        private NvidiaGpuMetricCollector()
        {
            try
            {
                this.IsGpuAvailable = nvmlInit_v2() == 0;
            }
            catch (DllNotFoundException)
            {
                Log.TraceMsg("The NVIDIA management library is not installed: no GPU");
            }
            catch (EntryPointNotFoundException)
            {
                Log.TraceMsg("The NVIDIA management library is too old: no GPU");
            }
        }

        public static NvidiaGpuMetricCollector Instance
        {
            get { return instance.Value; }
        }

        public bool IsGpuAvailable { get; private set; }

        public GpuInfo GpuInfo
        {
            get { return new GpuInfo(); }
        }

        public GpuMetrics GpuMetrics
        {
            get { return new GpuMetrics(); }
        }

        [DllImport("nvml.dll")]
        private static extern int nvmlInit_v2();
    }
}
