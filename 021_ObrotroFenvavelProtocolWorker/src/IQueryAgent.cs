/*
 * Declares a WCF query contract of six request-reply operations. Five of them take a CBP request
 * and return the matching CBP reply, covering sessions, users, Ftas, Start-menu shortcuts and a
 * shortcut's icon. Test takes and returns nothing. Any of the operations may fail with a typed
 * Cbp.Fault, and messages must be encrypted and signed.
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
    public interface IQueryAgent
    {
        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.QueryAllSessionsReply QueryAllSessions(Cbp.QueryAllSessionsRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.QueryUsersReply QueryUsers(Cbp.QueryUsersRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        Cbp.QueryAllFtasReply QueryAllFtas(Cbp.QueryAllFtasRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace = "http://schemas.obrotro.com/CBP")]
        Cbp.QueryAllStartMenuShortcutsReply QueryAllStartMenuShortcuts(Cbp.QueryAllStartMenuShortcutsRequest request);

        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace = "http://schemas.obrotro.com/CBP")]
        Cbp.QueryStartMenuShortcutIconReply QueryStartMenuShortcutIcon(Cbp.QueryStartMenuShortcutIconRequest request);

        /// <summary>
        /// Without IsOneWay, this void operation is still request-reply, so the caller waits for an
        /// empty reply and can still receive a Cbp.Fault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(Cbp.Fault), Namespace="http://schemas.obrotro.com/CBP")]
        void Test();
    }
}

#pragma warning restore 1591
