/*
 * Carries the per-virtual-site service core logic, common cmdlet logic and delegated admin
 * provider alongside the site descriptor and inter-service manager that the base context keeps. On
 * disposal it terminates the cmdlet logic before the base context is disposed.
 */
using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
using Obrotro.Fma.Sdk.InterServiceManager;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using JetBrains.Annotations;

namespace Obrotro.Fma.Sdk.ServiceCore
{
  public class ServiceCoreVirtualSiteContext : VirtualSiteContext
  {
    protected ServiceCoreVirtualSiteContext(
      [NotNull] IVirtualSiteDescriptor virtualSiteDescriptor,
      [NotNull] IInterServiceManager ism,
      [NotNull] IServiceCoreLogic coreLogic,
      [NotNull] ICommonCmdletsLogic logic,
      [NotNull] IDelegatedAdminProvider admin)
      : base(virtualSiteDescriptor, ism)
    {
      CoreLogic = coreLogic;
      Logic = logic;
      Admin = admin;
    }

    [NotNull]
    public IServiceCoreLogic CoreLogic { get; private set; }

    [NotNull]
    public ICommonCmdletsLogic Logic { get; private set; }

    [NotNull]
    public IDelegatedAdminProvider Admin { get; private set; }

    protected override void Dispose(bool disposing)
    {
      // Only Logic is terminated here, and only when that object also implements
      // IServiceCoreLogic; CoreLogic is not terminated by this method. Terminate runs only on
      // explicit disposal, not from a finalizer.
      if (disposing)
      {
        (Logic as IServiceCoreLogic)?.Terminate();
      }

      base.Dispose(disposing);
    }
  }
}
