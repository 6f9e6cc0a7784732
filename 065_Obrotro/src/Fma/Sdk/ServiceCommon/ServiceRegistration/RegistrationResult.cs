/*
 * Immutable outcome of registering one virtual site: the site identifier, the registration id
 * minted for it, and its Status. DeRegister and SendHeartBeat take these back as input.
 */
namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
  public sealed class RegistrationResult
  {
    public RegistrationResult(string id, string registrationId, Status status)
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
