/*
 * Describes a store of keys that can be created or opened, optionally for writing.
 */
using Microsoft.Win32;

namespace ElraBex.Interfaces;

public interface IDataStore
{
    public IDataStoreEntry CreateKey(string rootKey, string subKey, bool write = false,
    RegistryOptions registryOptions = RegistryOptions.None) => CreateKey(CombineRootAndSubKey(rootKey, subKey), write, registryOptions);

    /// <summary>
    /// Joins the two parts with a single backslash, so Root and Sub give Root\Sub.
    /// </summary>
    public static string CombineRootAndSubKey(string rootKey, string subKey) => rootKey + @"\" + subKey;

    IDataStoreEntry CreateKey(string key, bool write = false, RegistryOptions registryOptions = RegistryOptions.None);

    IDataStoreEntry OpenKey(string key, bool write = false);
}
