namespace ElraBex.Interfaces;

public interface ILocalSettingsService
{
    Task<T> ReadSettingAsync<T>(string key);

    Task SaveSettingAsync<T>(string key, T value);

    T ReadSettings<T>(string key);

    void SaveSettings<T>(string key, T value);
}
