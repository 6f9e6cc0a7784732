/*
 * Immutable outcome of one heartbeat, carrying the same virtual site and registration ids as the
 * RegistrationResult it renews, plus the Status of the renewal.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
  public sealed class RenewalResult
  {
    public RenewalResult(string id, string registrationId, Status status)
    {
      VirtualSiteId = id;
      RegistrationId = registrationId;
      this.Status = status;
    }
    public string RegistrationId { get; }
    public string VirtualSiteId { get; }
    public Status Status { get; }
  }
}
