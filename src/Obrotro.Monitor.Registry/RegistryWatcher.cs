using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.Registry
{
    /// <summary>
    /// Raises RegistrySubtreeChanged when a key, or anything under it, changes. The registry is read again every
    /// PollInterval and compared with the last reading (names, values and subkeys), so a change is seen within it.
    /// </summary>
    public sealed class RegistryWatcher : IDisposable
    {
        public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly object _sync = new object();
        private readonly ILog _log;
        private readonly RegistryView _view;
        private readonly RegistryHive _hive;
        private readonly string _path;
        private Timer _timer;
        private string _lastReading;

        public RegistryWatcher(ILog log, RegistryView view, RegistryHive hive, string path)
        {
            _log = log;
            _view = view;
            _hive = hive;
            _path = path;
        }

        public event EventHandler RegistrySubtreeChanged;

        public void BeginWatching()
        {
            lock (_sync)
            {
                if (_timer != null)
                {
                    return;
                }

                _lastReading = Read();
                _timer = new Timer(Poll, null, PollInterval, PollInterval);
            }

            _log?.TraceMsg("Watching {0}\\{1} ({2})", _hive, _path, _view);
        }

        public void EndWatching()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>True when the key exists and holds a value or a subkey.</summary>
        public bool KeyHasContents()
        {
            var key = Open();
            return key != null && (key.ValueCount > 0 || key.SubKeyCount > 0);
        }

        public void Dispose()
        {
            EndWatching();
        }

        private void Poll(object state)
        {
            string reading;
            lock (_sync)
            {
                if (_timer == null)
                {
                    return;
                }

                reading = Read() ?? _lastReading;
                if (reading == _lastReading)
                {
                    return;
                }

                _lastReading = reading;
            }

            RegistrySubtreeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The keys that the watcher opens are left open: Mono closes every open handle of a key when one of them is
        /// closed, and the keys' handles are shared with the rest of the process (the hotfix reads among them).
        /// </summary>
        private RegistryKey Open()
        {
            return RegistryKey.OpenBaseKey(_hive, _view).OpenSubKey(_path, false);
        }

        /// <summary>The reading of the key, or null where it fails (another part of the process closed a key under it).</summary>
        private string Read()
        {
            var text = new StringBuilder();
            try
            {
                Append(Open(), text);
            }
            catch (Exception e)
            {
                _log?.TraceErr("Reading {0} failed: {1}", _path, e.Message);
                return null;
            }

            return text.ToString();
        }

        private static void Append(RegistryKey key, StringBuilder text)
        {
            if (key == null)
            {
                text.Append('-');
                return;
            }

            foreach (var name in key.GetValueNames())
            {
                text.Append(name).Append('=').Append(key.GetValue(name)).Append(';');
            }

            foreach (var name in key.GetSubKeyNames())
            {
                text.Append('[').Append(name);
                Append(key.OpenSubKey(name, false), text);
                text.Append(']');
            }
        }
    }
}
