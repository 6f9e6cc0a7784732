/*
 * Declares a WCF contract of four request-reply operations for preparing sessions, app sessions
 * and rendezvous sessions and for cancelling a launch. Each operation takes and returns its own
 * CBP message type, and any of them may answer with a typed Cbp.Fault instead. Messages must be
 * encrypted and signed, and a session is allowed but not required, so the binding decides whether
 * one is used.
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
    public interface ILaunch
    {
        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.PrepareReply PrepareSession(Cbp.PrepareRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace = "http://schemas.obrotro.com/CBP")]
        Cbp.PrepareAppReply PrepareAppSession(Cbp.PrepareAppRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.CancelLaunchReply CancelLaunch(Cbp.CancelLaunchRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.RendezvousReply PrepareRendezvousSession(Cbp.RendezvousRequest request);
    }
}

#pragma warning restore 1591
