/*
 * Declares a WCF contract with one operation that takes a service name and a JSON request string
 * and returns a string. Unlike the other contracts here, it demands no message protection.
 */
#pragma warning disable 1591

using System.CodeDom.Compiler;
using System.Net.Security;
using System.ServiceModel;

namespace Obrotro.Fenvavel.Protocol.Worker
{
    [ServiceContract(
        Namespace="http://schemas.obrotro.com/CBP",
        SessionMode=SessionMode.Allowed,
        ProtectionLevel=ProtectionLevel.None)]
    public interface IServiceDetailsManager
    {
        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        string GetServiceDetails(string serviceName, string requestJson);
    }
}

#pragma warning restore 1591
