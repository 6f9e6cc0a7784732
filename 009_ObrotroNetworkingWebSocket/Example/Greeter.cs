using System.ServiceModel;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Example
{
    /// <summary>The example's service contract: a call with a reply and a one-way call.</summary>
    [ServiceContract]
    public interface IGreeter
    {
        [OperationContract]
        string Greet(string name);

        [OperationContract(IsOneWay = true)]
        void Note(string text);
    }

    /// <summary>Greets under its host's name and keeps the notes it was sent.</summary>
    public class Greeter : IGreeter
    {
        private readonly string m_host;
        private readonly Notes m_notes;

        public Greeter(string host, Notes notes)
        {
            m_host = host;
            m_notes = notes;
        }

        public string Greet(string name) => "Hello " + name + " from " + m_host;

        public void Note(string text) => m_notes.Add(text);
    }

    /// <summary>The notes a <see cref="Greeter"/> received; a reader waits for the next one.</summary>
    public class Notes
    {
        private readonly SemaphoreSlim m_count = new SemaphoreSlim(0);
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> m_notes = new System.Collections.Concurrent.ConcurrentQueue<string>();

        public void Add(string text)
        {
            m_notes.Enqueue(text);
            m_count.Release();
        }

        public string Next()
        {
            string text;
            return m_count.Wait(10000) && m_notes.TryDequeue(out text) ? text : null;
        }
    }
}
