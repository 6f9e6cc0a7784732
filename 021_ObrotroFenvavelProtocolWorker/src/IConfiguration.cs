/*
 * Declares a WCF contract whose one Set operation takes a CBP SetRequest and returns a SetResult,
 * or a typed Cbp.Fault on error; messages must be encrypted and signed.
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
        ProtectionLevel=ProtectionLevel.EncryptAndSign)]
    public interface IConfiguration
    {
        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.SetResult Set(Cbp.SetRequest request);
    }
}

#pragma warning restore 1591
