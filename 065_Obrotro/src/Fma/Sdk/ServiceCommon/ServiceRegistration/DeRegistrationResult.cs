/*
 * Immutable result of one de-registration, pairing a virtual site identifier with the Status
 * reported for it.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
  public sealed class DeRegistrationResult
  {
    public DeRegistrationResult(string id, Status status)
    {
      VirtualSiteId = id;
      this.Status = status;
    }
    public string VirtualSiteId { get; }
    public Status Status { get; }
  }
}
