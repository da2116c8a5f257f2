using System.Reflection;
using System.Resources;

namespace ElraBex.Helper;

/// <summary>
/// Localized strings from the entry assembly's "Strings" resources. A missing resource set or key
/// gives the key itself.
/// </summary>
public static class ResourceHelper
{
    private static readonly Assembly ResourceAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

    private static readonly ResourceManager Resources =
        new($"{ResourceAssembly.GetName().Name}.Strings", ResourceAssembly);

    public static string GetString(string key)
    {
        try
        {
            return Resources.GetString(key) ?? key;
        }
        catch (MissingManifestResourceException)
        {
            return key;
        }
    }
}
