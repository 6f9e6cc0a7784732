// Stand-in for WMI's forwarding of calls to the process that hosts a decoupled provider. A process that registers a
// class listens on a loopback port of its own, recorded with its registrations (see WmiRepository.cs). A query, a
// get or a method call from another process on that class is carried to the port, and the host answers it with the
// same client classes, from the instances in its memory. One request a connection, each way a BinaryFormatter array:
//   {"query", namespace, wql}                                          the rows, each its properties as name/value pairs
//   {"get", namespace, relative path}                                  the instance's properties
//   {"call", namespace, relative path, isClass, method, in-parameters} the out-parameters, or null
// answered by {status, message of the cause, result}: status 0, else the ManagementStatus of the host's failure.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace System.Management
{
    internal static class ProviderHost
    {
        static TcpListener listener;

        /// <summary>The port that this process listens on, from its first registration on.</summary>
        internal static int Port
        {
            get
            {
                lock (typeof(ProviderHost))
                {
                    if (listener == null)
                    {
                        listener = new TcpListener(IPAddress.Loopback, 0);
                        listener.Start();
                        new Thread(Listen) { IsBackground = true }.Start();
                    }
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
            }
        }

        /// <summary>Whether a host still listens there: the registrations of a host that was killed stay behind.</summary>
        internal static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static void Listen()
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Answer(client));
            }
        }

        static void Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var request = (object[])new BinaryFormatter().Deserialize(stream);
                    object[] answer;
                    try
                    {
                        answer = new object[] { 0, null, Serve(request) };
                    }
                    catch (Exception e)
                    {
                        var m = e as ManagementException;
                        answer = new object[] { (int)(m?.ErrorCode ?? ManagementStatus.Failed), m != null ? m.InnerException?.Message : e.Message, null };
                    }
                    new BinaryFormatter().Serialize(stream, answer);
                }
                catch (Exception e) when (e is SerializationException || e is IOException)
                {
                    // a look whether the host listens, or a caller that has gone
                }
            }
        }

        static object Serve(object[] request)
        {
            var scope = new ManagementScope((string)request[1]);
            if ((string)request[0] == "query")
                return new ManagementObjectSearcher(scope, new ObjectQuery((string)request[2])).Get().Cast<ManagementBaseObject>().Select(Values).ToList();
            var path = new ManagementPath((string)request[2]);
            if ((string)request[0] == "get")
                return Values(new ManagementObject(scope, path, null));
            var target = (bool)request[3] ? new ManagementClass(scope, path, null) : new ManagementObject(scope, path, null);
            var inParams = target.GetMethodParameters((string)request[4]);
            foreach (var p in (KeyValuePair<string, object>[])request[5] ?? new KeyValuePair<string, object>[0])
                inParams[p.Key] = p.Value;
            return Values(target.InvokeMethod((string)request[4], inParams, null));
        }

        static KeyValuePair<string, object>[] Values(ManagementBaseObject obj) =>
            obj?.Properties.Select(p => new KeyValuePair<string, object>(p.Name, p.Value)).ToArray();

        static object Ask(WmiClass cls, params object[] request)
        {
            using (var client = new TcpClient("127.0.0.1", cls.Port))
            {
                var stream = client.GetStream();
                new BinaryFormatter().Serialize(stream, request);
                var answer = (object[])new BinaryFormatter().Deserialize(stream);
                if ((int)answer[0] != 0)
                    throw new ManagementException((ManagementStatus)answer[0], answer[1] == null ? null : new Exception((string)answer[1]));
                return answer[2];
            }
        }

        static T Filled<T>(T obj, KeyValuePair<string, object>[] values) where T : ManagementBaseObject
        {
            foreach (var v in values)
                obj.properties.Add(v.Key, v.Value);
            return obj;
        }

        /// <summary>An instance as the host handed it out.</summary>
        static ManagementObject Instance(WmiClass cls, KeyValuePair<string, object>[] values)
        {
            var obj = Filled(new ManagementObject(cls, null), values);
            obj.SetPath();
            return obj;
        }

        internal static List<ManagementBaseObject> Query(WmiClass cls, string wql) =>
            ((List<KeyValuePair<string, object>[]>)Ask(cls, "query", cls.Namespace, wql)).Select(v => (ManagementBaseObject)Instance(cls, v)).ToList();

        internal static ManagementObject Get(WmiClass cls, ManagementPath path) =>
            Instance(cls, (KeyValuePair<string, object>[])Ask(cls, "get", cls.Namespace, path.RelativePath));

        internal static ManagementBaseObject Call(WmiClass cls, ManagementPath path, bool isClass, string method, ManagementBaseObject inParams)
        {
            var values = (KeyValuePair<string, object>[])Ask(cls, "call", cls.Namespace, path.RelativePath, isClass, method, Values(inParams));
            return values == null ? null : Filled(new ManagementBaseObject("__PARAMETERS", cls.Namespace), values);
        }
    }
}
