// Stand-in for System.Diagnostics.Eventing.EventProvider (System.Core on Windows), which no Mono assembly has: an
// ETW event provider. This host has no ETW and so no session that enables a provider: IsEnabled is false, and a
// write reaches no session and reports that nothing was written. Compiled into the projects that use it (010's
// Obrotro.Fma.Sdk.EventLog), in place of System.Core's.
namespace System.Diagnostics.Eventing
{
    public class EventProvider : IDisposable
    {
        public EventProvider(Guid providerGuid)
        {
            ProviderId = providerGuid;
        }

        public Guid ProviderId { get; }

        public bool IsEnabled()
        {
            return false;
        }

        public bool IsEnabled(byte level, long keywords)
        {
            return false;
        }

        public bool WriteEvent(ref EventDescriptor eventDescriptor, params object[] eventPayload)
        {
            return false;
        }

        protected bool WriteEvent(ref EventDescriptor eventDescriptor, int dataCount, IntPtr data)
        {
            return false;
        }

        public virtual void Dispose()
        {
        }
    }
}
