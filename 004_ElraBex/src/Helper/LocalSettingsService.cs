/*
 * Keeps application settings in one JSON file under the user's local application data folder, as a
 * dictionary from key to that setting's own JSON text. The file is loaded lazily on the first read
 * or save, after which reads come from memory; each save updates the dictionary and rewrites the
 * whole file. Options pick the file name and can make settings transient by deleting the file at
 * construction.
 */
using ElraBex.Interfaces;
using ElraBex.Models;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ElraBex.Helper;

public class LocalSettingsService : ILocalSettingsService
{
    private const string DEFAULT_LOCAL_SETTINGS_FILE = "LocalSettings.json";

    private readonly string _applicationDataFolder;
    private readonly IFileService _fileService;
    private readonly string _localSettingsFile;

    private readonly object _saveLock = new();
    private bool _isInitialized;
    /// <summary>
    /// Values are JSON strings, so each setting is serialized twice on disk: once on its own and
    /// once as a string inside the file.
    /// </summary>
    private IDictionary<string, object> _settings;

    public LocalSettingsService(IFileService fileService, IOptions<LocalSettingsOptions> options)
    {
        _fileService = fileService;
        _applicationDataFolder = GetLocalAppDataPath();
        _localSettingsFile = options.Value.LocalSettingsFile ?? DEFAULT_LOCAL_SETTINGS_FILE;
        // With IsTransient the stored file is removed before anything is read, so this run starts
        // with no settings.
        if (options.Value.IsTransient == true)
        {
            _fileService.Delete(_applicationDataFolder, _localSettingsFile);
        }

        _settings = new Dictionary<string, object>();
    }

    public async Task<T> ReadSettingAsync<T>(string key)
    {
        Initialize();

        if (_settings.TryGetValue(key, out var json))
        {
            // The stored value is JSON text written by one of the save methods, hence the cast to
            // string before deserializing.
            return await JsonHelper.ToObjectAsync<T>((string)json);
        }

        return default(T);
    }

    public async Task SaveSettingAsync<T>(string key, T value)
    {
        Initialize();

        var text = await JsonHelper.StringifyAsync(value);
        // Every save rewrites the whole file with all settings. Saves take turns, so none changes
        // the dictionary while another writes it.
        await Task.Run(() =>
        {
            lock (_saveLock)
            {
                _settings[key] = text;
                _fileService.Save(_applicationDataFolder, _localSettingsFile, _settings);
            }
        });
    }
    
    public T ReadSettings<T>(string key)
    {
        Initialize();

        if (_settings.TryGetValue(key, out var json))
        {
            return JsonHelper.ToObject<T>((string)json);
        }

        return default(T);
    }

    public void SaveSettings<T>(string key, T value)
    {
        Initialize();

        lock (_saveLock)
        {
            _settings[key] = JsonHelper.Stringify(value);
            _fileService.Save(_applicationDataFolder, _localSettingsFile, _settings);
        }
    }

    /// <summary>
    /// Runs once; a missing file gives an empty dictionary, and later changes to the file on disk
    /// aren't seen.
    /// </summary>
    private void Initialize()
    {
        if (!_isInitialized)
        {
            _settings = _fileService.Read<IDictionary<string, object>>(_applicationDataFolder, _localSettingsFile) ??
                        new Dictionary<string, object>();
            _isInitialized = true;
        }
    }

    /// <summary>
    /// Combines the local application data folder, a fixed vendor folder and the entry assembly's
    /// name.
    /// </summary>
    public static string GetLocalAppDataPath()
    {
        return Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Brinovel Logic",
            LogHelper.AssemblyName
        );
    }
}
