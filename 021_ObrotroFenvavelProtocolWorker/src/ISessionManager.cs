/*
 * Declares a WCF session-management contract of nine operations. Six of them take a
 * Cbp.SessionList and return the shared Reply type, which carries failed entries and a recording
 * flag. Reboot, ReRegisterNow and ExecuteCommands use their own CBP message types instead. Every
 * operation may fail with a typed Cbp.Fault, and messages must be encrypted and signed.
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
    public interface ISessionManager
    {
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Reply Disconnect(Cbp.SessionList sessions);

        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Reply LogOff(Cbp.SessionList sessions);

        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Reply SendMessage(Cbp.SessionList sessions, Cbp.Message message);

        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Cbp.RebootReply Reboot(Cbp.RebootRequest request);

        /// <summary>
        /// Sends a whole Cbp.SynchronousMessageList under one service name in a single call and
        /// receives a list of responses back.
        /// </summary>
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Cbp.SynchronousMessageResponseList ExecuteCommands(string serviceName, Cbp.SynchronousMessageList messages);

        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Cbp.ReRegisterNowReply ReRegisterNow(Cbp.ReRegisterNowRequest request);

        /// <summary>
        /// notifyUser travels as a second parameter beside the session list; the outcome comes back
        /// in Reply, as it does for the other recording calls.
        /// </summary>
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Reply StartRecording(Cbp.SessionList sessions, bool notifyUser);

        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Reply StopRecording(Cbp.SessionList sessions);

        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        [OperationContract]
        Reply GetRecordingStatus(Cbp.SessionList sessions);
    }
}

#pragma warning restore 1591
