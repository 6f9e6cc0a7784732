/*
 * Declares a WCF contract whose one Get operation answers a CBP GetRequest with a GetReply or a
 * Cbp.Fault; sessions are allowed but not required, and messages must be encrypted and signed.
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
    public interface IDynamicDataQuery
    {
        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.GetReply Get(Cbp.GetRequest request);
    }
}

#pragma warning restore 1591
