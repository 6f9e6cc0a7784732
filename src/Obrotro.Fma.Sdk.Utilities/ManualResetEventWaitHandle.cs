namespace Obrotro.Fma.Sdk.Utilities
{
    using System.Threading;

    /// <summary>A manual-reset event, as the platform's IEventWaitHandle (and still a WaitHandle).</summary>
    public sealed class ManualResetEventWaitHandle : EventWaitHandle, IEventWaitHandle
    {
        public ManualResetEventWaitHandle(bool initialState)
            : base(initialState, EventResetMode.ManualReset)
        {
        }
    }
}
