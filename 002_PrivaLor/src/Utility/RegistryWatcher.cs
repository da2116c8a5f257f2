using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace wmiFunctions
{
    public class RegistryKeyChangeEventArgs : EventArgs
    {
        public RegistryKeyChangeEventArgs(string hive, string keyPath)
        {
            Hive = hive;
            KeyPath = keyPath;
        }

        /// <summary>
        /// The hive by name, for example HKEY_LOCAL_MACHINE.
        /// </summary>
        public string Hive { get; private set; }

        public string KeyPath { get; private set; }
    }

    /// <summary>
    /// Raises RegistryKeyChangeEvent when a value of one registry key is added, changed or
    /// removed. The key is read again every half second and compared with the last reading, so it
    /// works wherever the registry itself does; a key that does not exist yet reads as empty.
    /// Callers write the key path as WQL escapes it, with doubled backslashes; the key is opened
    /// with single ones.
    /// </summary>
    public class RegistryWatcher : IDisposable
    {
        private readonly RegistryKey hive;
        private Timer pollTimer;
        private string lastSnapshot;
        private readonly object pollLock = new object();

        public event EventHandler<RegistryKeyChangeEventArgs> RegistryKeyChangeEvent;

        public RegistryWatcher(RegistryKey hive, string keyPath)
        {
            this.hive = hive;
            Hive = hive.Name;
            KeyPath = keyPath.Replace(@"\\", @"\");
        }

        public string Hive { get; private set; }

        public string KeyPath { get; private set; }

        public void Start()
        {
            lock (pollLock)
            {
                lastSnapshot = ReadSnapshot();
                if (pollTimer == null)
                {
                    pollTimer = new Timer(Poll, null, 500, 500);
                }
            }
        }

        public void Stop()
        {
            lock (pollLock)
            {
                if (pollTimer != null)
                {
                    pollTimer.Dispose();
                    pollTimer = null;
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            string snapshot;
            lock (pollLock)
            {
                if (pollTimer == null)
                {
                    return;
                }
                snapshot = ReadSnapshot();
                if (snapshot == lastSnapshot)
                {
                    return;
                }
                lastSnapshot = snapshot;
            }

            RegistryKeyChangeEvent?.Invoke(this, new RegistryKeyChangeEventArgs(Hive, KeyPath));
        }

        private string ReadSnapshot()
        {
            try
            {
                using (var key = hive.OpenSubKey(KeyPath))
                {
                    if (key == null)
                    {
                        return string.Empty;
                    }

                    return string.Join("\n", key.GetValueNames().OrderBy(n => n).Select(n =>
                    {
                        var v = key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        var text = v is Array ? string.Join(",", ((Array)v).Cast<object>()) : Convert.ToString(v);
                        return n + "=" + key.GetValueKind(n) + ":" + text;
                    }));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
