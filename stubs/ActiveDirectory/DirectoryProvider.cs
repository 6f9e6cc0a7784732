// Stand-in for the Active Directory farm lookup (a directory server these machines lack), compiled into
// Obrotro.Fenvavel.ADSupport. The site's controllers are read from the file named by the environment variable
// OBROTRO_AD_CONTROLLERS, one a line: "<dns name> <SID> <registrar address>"; a missing file or setting is a
// directory that cannot be reached. This computer's SID is not in the file: its lookup fails as with no directory.
namespace Obrotro.Fenvavel.ADSupport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.ServiceModel;

    public class DirectoryProvider : IADSupportProvider, IFarm
    {
        private string farmGuid;

        public IFarm Farm
        {
            get { return farmGuid == null ? null : this; }
        }

        public void FindFarmByGuid(string farmGuid)
        {
            ReadControllers();
            this.farmGuid = farmGuid;
        }

        public SecurityIdentifier FindThisComputerSid()
        {
            throw new InvalidOperationException("The directory holds no entry for this computer");
        }

        public IList<FarmController> FindControllers()
        {
            return ReadControllers();
        }

        public ServiceAuthorizationManager ServerAuthorisationManager(UnauthorizedUserHandler unauthorizedUserHandler)
        {
            return new ControllerAuthorizationManager(ReadControllers(), unauthorizedUserHandler);
        }

        public void Dispose()
        {
        }

        private static IList<FarmController> ReadControllers()
        {
            string file = Environment.GetEnvironmentVariable("OBROTRO_AD_CONTROLLERS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new InvalidOperationException("The directory cannot be reached");
            }
            return File.ReadAllLines(file)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length >= 3)
                .Select(f => new FarmController
                {
                    ControllerName = f[0],
                    ControllerSid = new SecurityIdentifier(f[1]),
                    ControllerRegistrarInfo = new List<RegistrarInfo> { new RegistrarInfo { Address = f[2] } }
                })
                .ToList();
        }
    }
}
