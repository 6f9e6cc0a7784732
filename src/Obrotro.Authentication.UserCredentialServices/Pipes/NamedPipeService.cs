using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Obrotro.Authentication.UserCredentialServices.Pipes
{
    /// <summary>
    /// A named-pipe server: each of its listener threads creates a pipe instance, waits for a client, lets
    /// HandleMessage serve it and disconnects. A message that fails is answered with SendNoOp, so the
    /// client is not left waiting.
    /// </summary>
    public abstract class NamedPipeService
    {
        private readonly string _tracingTag;
        private readonly int _listenerCount;
        private readonly List<Thread> _listeners = new List<Thread>();
        private volatile bool _stopping;

        protected NamedPipeService(string tracingTag, string pipeName, int listenerCount)
        {
            _tracingTag = tracingTag;
            PipeName = pipeName;
            _listenerCount = listenerCount;
        }

        public string PipeName { get; private set; }

        protected void SetPipeName(string pipeName)
        {
            PipeName = pipeName;
        }

        protected abstract IPipeInstance CreatePipeInstance();

        protected abstract void HandleMessage(IPipeInstance pipeInstance);

        protected abstract void SendNoOp(Stream stream);

        public void Start()
        {
            _stopping = false;
            for (int i = 0; i < _listenerCount; i++)
            {
                var listener = new Thread(Listen) { IsBackground = true, Name = _tracingTag + " pipe listener" };
                _listeners.Add(listener);
                listener.Start();
            }
        }

        public void Stop()
        {
            _stopping = true;
            foreach (var listener in _listeners)
            {
                // A listener blocked in WaitForConnection wakes when a client connects; it then sees the stop.
                try
                {
                    using (var wakeUp = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                    {
                        wakeUp.Connect(1000);
                    }
                }
                catch (Exception)
                {
                    // The listener is not waiting.
                }
                listener.Join(5000);
            }
            _listeners.Clear();
        }

        /// <summary>
        /// The next instance is created as soon as a client connects, before that client is served, so a
        /// client that connects meanwhile finds the pipe there.
        /// </summary>
        private void Listen()
        {
            IPipeInstance instance = null;
            try
            {
                instance = CreatePipeInstance();
                while (!_stopping)
                {
                    instance.WaitForConnection();
                    IPipeInstance connected = instance;
                    instance = null;
                    using (connected)
                    {
                        instance = CreatePipeInstance();
                        if (!_stopping)
                        {
                            Serve(connected);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(_tracingTag + ": pipe " + PipeName + " failed: " + e.Message, "Error");
            }
            finally
            {
                instance?.Dispose();
            }
        }

        private void Serve(IPipeInstance connected)
        {
            try
            {
                try
                {
                    HandleMessage(connected);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(_tracingTag + ": message failed: " + e.Message, "Error");
                    SendNoOp(connected.Stream);
                    connected.Stream.Flush();
                }
                connected.Disconnect();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(_tracingTag + ": client of " + PipeName + " lost: " + e.Message, "Error");
            }
        }
    }
}
