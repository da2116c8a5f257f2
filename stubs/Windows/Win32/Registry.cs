// Stand-in for Microsoft.Win32.Registry and RegistryKey (Windows only) on a non-Windows build:
// StandIns.props aliases Registry and RegistryKey to these types. The registry is a folder tree
// in Mono's layout, editable by hand and shared with Mono (002 with MONO_REGISTRY_PATH):
// $STANDIN_HOME/registry/<Hive>/<lower-cased key path>/values.xml, Hive one of LocalMachine,
// CurrentUser, ClassesRoot, Users, CurrentConfig; values.xml holds
// <values><value name="A" type="int">5</value><value name="S" type="string">x</value></values>
// with types int, qword, string, expand, string-array (<string> children), bytearray (base64).
// HKEY_USERS\<current user's SID> is the same folder as HKEY_CURRENT_USER.
using System.Security.AccessControl;
using System.Xml.Linq;
using Microsoft.Win32;

namespace StandIn.Win32;

public static class Registry
{
    public static readonly RegistryKey ClassesRoot = new("HKEY_CLASSES_ROOT", "ClassesRoot", "", true);
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", "CurrentUser", "", true);
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", "LocalMachine", "", true);
    public static readonly RegistryKey Users = new("HKEY_USERS", "Users", "", true);
    public static readonly RegistryKey CurrentConfig = new("HKEY_CURRENT_CONFIG", "CurrentConfig", "", true);

    internal static readonly object Lock = new();

    /// <summary>
    /// The folder of a key: hive is a root name (HKEY_LOCAL_MACHINE) or a hive folder name
    /// (LocalMachine); path separators are backslashes.
    /// </summary>
    public static string GetKeyFolder(string hive, string keyPath)
    {
        var root = new[] { ClassesRoot, CurrentUser, LocalMachine, Users, CurrentConfig }
            .First(r => r.Name.Equals(hive, StringComparison.OrdinalIgnoreCase) || r.Hive.Equals(hive, StringComparison.OrdinalIgnoreCase));
        var parts = keyPath.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(p => p.ToLowerInvariant()).ToList();
        var hiveFolder = root.Hive;
        if (root == Users && parts.Count > 0 && parts[0].Equals(Security.WindowsIdentity.CurrentSid, StringComparison.OrdinalIgnoreCase))
        {
            hiveFolder = CurrentUser.Hive;
            parts.RemoveAt(0);
        }

        return Path.Combine([StandInHome.Root, "registry", hiveFolder, .. parts]);
    }

    /// <summary>The value's entry in values.xml as text, or null when absent (for watchers).</summary>
    public static string? ReadValueEntry(string hive, string keyPath, string valueName)
    {
        lock (Lock)
        {
            return RegistryKey.FindValue(RegistryKey.Load(GetKeyFolder(hive, keyPath)), valueName)?.ToString();
        }
    }
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _rootName;
    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(string rootName, string hive, string path, bool writable)
    {
        _rootName = rootName;
        Hive = hive;
        _path = path;
        _writable = writable;
    }

    internal string Hive { get; }

    public string Name => _path.Length == 0 ? _rootName : _rootName + "\\" + _path;

    public int ValueCount => GetValueNames().Length;

    public int SubKeyCount => GetSubKeyNames().Length;

    private string Folder => Registry.GetKeyFolder(Hive, _path);

    private string SubPath(string name) => _path.Length == 0 ? name.Trim('\\') : _path + "\\" + name.Trim('\\');

    private RegistryKey Sub(string name, bool writable) => new(_rootName, Hive, SubPath(name), writable);

    public override string ToString() => Name;

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = Sub(name, writable);
        return Directory.Exists(key.Folder) ? key : null;
    }

    public RegistryKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
        OpenSubKey(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree);

    public RegistryKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, RegistryRights rights) =>
        OpenSubKey(name, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree ||
                         (rights & (RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.WriteKey)) != 0);

    public RegistryKey? OpenSubKey(string name, RegistryRights rights) =>
        OpenSubKey(name, RegistryKeyPermissionCheck.Default, rights);

    public RegistryKey CreateSubKey(string subkey) => CreateSubKey(subkey, true);

    public RegistryKey CreateSubKey(string subkey, RegistryKeyPermissionCheck permissionCheck) =>
        CreateSubKey(subkey, permissionCheck != RegistryKeyPermissionCheck.ReadSubTree);

    /// <summary>
    /// The options argument is ignored, so a volatile key is kept on disk like any other.
    /// </summary>
    public RegistryKey CreateSubKey(string subkey, bool writable, RegistryOptions options = RegistryOptions.None)
    {
        var key = Sub(subkey, writable);
        // Writability is checked only when the key is missing; .NET throws for a read-only parent
        // even when the subkey exists.
        if (!Directory.Exists(key.Folder))
        {
            EnsureWritable();
            Directory.CreateDirectory(key.Folder);
        }

        return key;
    }

    public void DeleteSubKey(string subkey) => DeleteSubKey(subkey, true);

    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        EnsureWritable();
        var folder = Sub(subkey, false).Folder;
        if (!Directory.Exists(folder))
        {
            if (throwOnMissingSubKey)
            {
                throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
            }

            return;
        }

        if (Directory.EnumerateDirectories(folder).Any())
        {
            throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
        }

        Directory.Delete(folder, true);
    }

    public void DeleteSubKeyTree(string subkey) => DeleteSubKeyTree(subkey, true);

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        EnsureWritable();
        var folder = Sub(subkey, false).Folder;
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
        else if (throwOnMissingSubKey)
        {
            throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
        }
    }

    /// <summary>
    /// Names come back lower-cased, as the folders are, and sorted; Windows returns each key's own
    /// case.
    /// </summary>
    public string[] GetSubKeyNames() =>
        Directory.Exists(Folder) ? Directory.GetDirectories(Folder).Select(d => Path.GetFileName(d)!).Order().ToArray() : [];

    public string[] GetValueNames()
    {
        lock (Registry.Lock)
        {
            return Load(Folder).Elements("value").Select(v => (string?)v.Attribute("name") ?? "").ToArray();
        }
    }

    public object? GetValue(string? name) => GetValue(name, null);

    public object? GetValue(string? name, object? defaultValue)
    {
        XElement? value;
        lock (Registry.Lock)
        {
            value = FindValue(Load(Folder), name);
        }

        if (value == null)
        {
            return defaultValue;
        }

        var text = value.Value;
        return (string?)value.Attribute("type") switch
        {
            "int" => unchecked((int)long.Parse(text)),
            "qword" => long.Parse(text),
            "expand" => Environment.ExpandEnvironmentVariables(text),
            "string-array" => value.Elements("string").Select(s => s.Value).ToArray(),
            "bytearray" => Convert.FromBase64String(text),
            _ => text
        };
    }

    public RegistryValueKind GetValueKind(string? name)
    {
        lock (Registry.Lock)
        {
            return (string?)FindValue(Load(Folder), name)?.Attribute("type") switch
            {
                null => throw new IOException("The specified registry key value does not exist."),
                "int" => RegistryValueKind.DWord,
                "qword" => RegistryValueKind.QWord,
                "expand" => RegistryValueKind.ExpandString,
                "string-array" => RegistryValueKind.MultiString,
                "bytearray" => RegistryValueKind.Binary,
                _ => RegistryValueKind.String
            };
        }
    }

    public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    /// <summary>
    /// As on Windows, an unspecified kind is DWord for an int, MultiString for a string[], Binary for
    /// a byte[] and String (the value's text) for anything else.
    /// </summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        EnsureWritable();
        if (valueKind == RegistryValueKind.Unknown)
        {
            valueKind = value switch
            {
                int => RegistryValueKind.DWord,
                string[] => RegistryValueKind.MultiString,
                byte[] => RegistryValueKind.Binary,
                Array => throw new ArgumentException("RegistryKey.SetValue does not support arrays of this type."),
                _ => RegistryValueKind.String
            };
        }

        var element = new XElement("value", new XAttribute("name", name ?? ""));
        switch (valueKind)
        {
            case RegistryValueKind.DWord:
                element.Add(new XAttribute("type", "int"), value is uint u ? unchecked((int)u) : Convert.ToInt32(value));
                break;
            case RegistryValueKind.QWord:
                element.Add(new XAttribute("type", "qword"), value is ulong ul ? unchecked((long)ul) : Convert.ToInt64(value));
                break;
            case RegistryValueKind.ExpandString:
                element.Add(new XAttribute("type", "expand"), value.ToString());
                break;
            case RegistryValueKind.MultiString:
                element.Add(new XAttribute("type", "string-array"), ((string[])value).Select(s => new XElement("string", s)));
                break;
            case RegistryValueKind.Binary:
                element.Add(new XAttribute("type", "bytearray"), Convert.ToBase64String((byte[])value));
                break;
            default:
                element.Add(new XAttribute("type", "string"), value.ToString());
                break;
        }

        lock (Registry.Lock)
        {
            var values = Load(Folder);
            var old = FindValue(values, name);
            if (old != null)
            {
                old.ReplaceWith(element);
            }
            else
            {
                values.Add(element);
            }

            Save(values);
        }
    }

    public void DeleteValue(string name) => DeleteValue(name, true);

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        EnsureWritable();
        lock (Registry.Lock)
        {
            var values = Load(Folder);
            var old = FindValue(values, name);
            if (old == null)
            {
                if (throwOnMissingValue)
                {
                    throw new ArgumentException("No value exists with that name.");
                }

                return;
            }

            old.Remove();
            Save(values);
        }
    }

    public void Flush()
    {
    }

    public void Close() => Dispose();

    /// <summary>
    /// Does nothing, so a closed key still reads and writes; a .NET RegistryKey throws
    /// ObjectDisposedException once disposed.
    /// </summary>
    public void Dispose()
    {
    }

    private void EnsureWritable()
    {
        if (!_writable)
        {
            throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
    }

    internal static XElement Load(string folder)
    {
        var file = Path.Combine(folder, "values.xml");
        return File.Exists(file) ? XElement.Load(file) : new XElement("values");
    }

    internal static XElement? FindValue(XElement values, string? name) =>
        values.Elements("value").FirstOrDefault(v => string.Equals((string?)v.Attribute("name"), name ?? "", StringComparison.OrdinalIgnoreCase));

    private void Save(XElement values)
    {
        var folder = Folder;
        if (!Directory.Exists(folder))
        {
            throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        }

        StandInHome.WriteAllTextAtomic(Path.Combine(folder, "values.xml"), values.ToString());
    }
}
