using System.ComponentModel;
using Obrotro.Diagnostics;

namespace Obrotro.Authentication.IdentityAssertion
{
    /// <summary>
    /// The trace module of the identity assertion component.
    /// </summary>
    [RunInstaller(true)]
    public class CdfModule : TraceModule
    {
    }
}
