/*
 * Trace and security logging entry point, configured by CdfModule's attributes.
 */
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class Logging : SecurityLoggingBase<CdfModule>
    {
    }
}
