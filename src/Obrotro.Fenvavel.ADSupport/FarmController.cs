using System.Collections.Generic;
using System.Security.Principal;

namespace Obrotro.Fenvavel.ADSupport
{
    /// <summary>A controller of the site with the registrar endpoints it serves.</summary>
    public class FarmController
    {
        public string ControllerName { get; set; }

        public SecurityIdentifier ControllerSid { get; set; }

        public IList<RegistrarInfo> ControllerRegistrarInfo { get; set; }
    }
}
