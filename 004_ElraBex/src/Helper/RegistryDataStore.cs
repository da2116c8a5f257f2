/*
 * Wraps the Windows registry behind a data-store interface. A path string that names a hive is
 * split into a root key and a subkey path, the subkey is created or opened, and the result is
 * wrapped in an entry that reads, writes and deletes values. An entry can start a watcher that
 * subscribes to the WMI RegistryValueChangeEvent for one value and raises ValueChanged each time
 * it fires. Disposing an entry disposes both the subkey and root handles it holds, after which its
 * value operations throw ObjectDisposedException.
 */
using ElraBex.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ElraBex.Helper
{
    public class RegistryDataStore : IDataStore
    {
        /// <summary>
        /// Serves two purposes: finding the hive name inside a path string, and supplying the Hive
        /// text for WMI queries. Lookups are by RegistryKey instance, so only these five static
        /// roots resolve.
        /// </summary>
        public static IReadOnlyDictionary<RegistryKey, string> RegistryKeyRootToString { get; } = new Dictionary<RegistryKey, string>()
        {
            { Registry.ClassesRoot, "HKEY_CLASSES_ROOT" },
            { Registry.Users, "HKEY_USERS" },
            { Registry.CurrentConfig, "HKEY_CURRENT_CONFIG" },
            { Registry.LocalMachine, "HKEY_LOCAL_MACHINE" },
            { Registry.CurrentUser, "HKEY_CURRENT_USER" }
        };

        public IDataStoreEntry? CreateKey(string key, bool write = false, RegistryOptions registryOptions = RegistryOptions.None)
        {
            (var newKey, var root) = ParseKey(key);

            // CreateSubKey opens the key if it already exists, so calling this twice with the same
            // path is not an error.
            var subKey = root.CreateSubKey(newKey, write, registryOptions);

            return new RegistryDataStoreEntry(root, subKey, newKey);
        }

        public IDataStoreEntry? OpenKey(string key, bool write = false)
        {
            (var keyToOpen, var root) = ParseKey(key);

            if (write)
            {
                // The write path requests only value-setting and value-querying rights on the
                // subkey.
                var subKey = root.OpenSubKey(keyToOpen, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue | RegistryRights.QueryValues);

                return subKey != null ? new RegistryDataStoreEntry(root, subKey, keyToOpen) : null;
            }
            else
            {
                var subKey = root.OpenSubKey(keyToOpen);

                return subKey != null ? new RegistryDataStoreEntry(root, subKey, keyToOpen) : null;
            }
        }

        /// <summary>
        /// Splits the path on each hive name in dictionary order, and the first hive found wins.
        /// For example, "HKEY_LOCAL_MACHINE\Software\X" splits into "" and "\Software\X", which
        /// yields ("Software\X", LocalMachine). A path without any hive name is returned unchanged
        /// under LocalMachine.
        /// </summary>
        public static (string Key, RegistryKey root) ParseKey(string key)
        {
            foreach (var (root, rootString) in RegistryKeyRootToString)
            {
                string[] parts = key.Split(rootString);

                // More than two parts means the hive name appears again later in the path. Those
                // later pieces are joined with an empty separator, so the repeated hive names are
                // dropped. Any text before the first hive name is ignored in both branches.
                if (parts.Length > 2)
                {
                    var newKey = StringHelper.Join(parts[1..], "").Trim('\\');

                    return (newKey, root);
                }
                else if (parts.Length == 2)
                {
                    var newKey = parts[1].Trim('\\');

                    return (newKey, root);
                }
            }

            return (key, Registry.LocalMachine);
        }
    }

    public sealed class RegistryDataStoreEntry : IDataStoreEntry, IDisposable
    {
        private bool _disposed;

        private RegistryKey Key { get; }

        private RegistryKey? RootKey { get; }

        private string SubKeyPath { get; }

        /// <summary>
        /// If root is null, DeleteKey only disposes the entry.
        /// </summary>
        public RegistryDataStoreEntry(RegistryKey? root, RegistryKey key, string subKeyPath)
        {
            RootKey = root;
            Key = key;
            SubKeyPath = subKeyPath;
        }

        public object GetValue(string valueName, object? defaultValue = null)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return Key.GetValue(valueName, defaultValue);
        }

        public void SetValue(string valueName, object valueData)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            Key.SetValue(valueName, valueData);
        }

        public void DeleteValue(string valueName, bool throwOnMissingValue = true)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            Key.DeleteValue(valueName, throwOnMissingValue);
        }

        public void DeleteKey(bool recursive = false)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (recursive)
            {
                // Deletion goes through the root using the stored relative path, not through Key
                // itself.
                RootKey?.DeleteSubKeyTree(SubKeyPath);
            }
            else
            {
                RootKey?.DeleteSubKey(SubKeyPath);
            }

            // After deletion, the entry is disposed and any further value calls throw.
            Dispose();
        }

        public string[] GetValueNames()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            return Key?.GetValueNames() ?? Array.Empty<string>();
        }

        public IDataStoreWatcher CreateWatcher(string valueName)
        {
            // The watcher has its own lifetime, independent of this entry, and must be disposed
            // separately.
            return new RegistryWatcher(RootKey!, SubKeyPath, valueName);
        }

        public override bool Equals(object? obj)
        {
            // Equality and the hash code use only the subkey path, not the hive.
            return obj is RegistryDataStoreEntry entry && SubKeyPath.Equals(entry.SubKeyPath);
        }

        public override int GetHashCode()
        {
            return SubKeyPath?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return Key?.ToString() ?? "null";
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls return early, so Dispose is idempotent.
            if (_disposed || !disposing)
            {
                return;
            }

            Key?.Dispose();
            RootKey?.Dispose();

            _disposed = true;
        }
    }


    public sealed class RegistryWatcher : IDataStoreWatcher, IDisposable
    {
        private readonly ManagementEventWatcher _watcher;

        private bool _disposed;

        public event EventHandler<EventArgs>? ValueChanged;

        public RegistryWatcher(RegistryKey root, string subKey, string valueName)
        {
            var rootAsString = RegistryDataStore.RegistryKeyRootToString[root];
            // WQL string literals need backslashes doubled and single quotes escaped, so
            // "Software\App" is sent as "Software\\App".
            var subKeyString = subKey.Replace("\\", "\\\\").Replace("'", "\\'");
            var valueNameString = (valueName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

            // RegistryValueChangeEvent does not accept HKEY_CURRENT_USER as a hive. The key is
            // therefore rewritten as HKEY_USERS\<current user SID>\subkey.
            if (root.Equals(Registry.CurrentUser))
            {
                subKeyString = WindowsIdentity.GetCurrent().User!.Value + "\\\\" + subKeyString;
                rootAsString = RegistryDataStore.RegistryKeyRootToString[Registry.Users];
            }

            var query = $"SELECT * FROM RegistryValueChangeEvent WHERE Hive = '{rootAsString}' AND KeyPath = '{subKeyString}' AND ValueName='{valueNameString}'";

            LogHelper.Logger.LogDebug("Starting RegistryWatcher with query: {Query}", query);

            _watcher = new(query);
            _watcher.EventArrived += EventArrived;
            // Start subscribes asynchronously. EventArrived then fires for each matching change
            // until Dispose is called.
            _watcher.Start();
        }

        private void EventArrived(object? sender, EventArrivedEventArgs e)
        {
            // The WMI event arguments are passed through as the ValueChanged arguments.
            ValueChanged?.Invoke(this, e);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The handler is detached before stopping, so no event is forwarded during teardown.
            _watcher.EventArrived -= EventArrived;
            _watcher.Stop();
            _watcher.Dispose();

            _disposed = true;
        }
    }
}
