using System.Threading;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>A manual-reset event that the FMA code waits on both as IEventWaitHandle and as WaitHandle.</summary>
    public sealed class ManualResetEventHandle : EventWaitHandle, IEventWaitHandle
    {
        public ManualResetEventHandle(bool initialState) : base(initialState, EventResetMode.ManualReset)
        {
        }
    }
}
