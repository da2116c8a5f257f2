using TelbeRia.Events;

namespace TelbeRia.Models;

/// <summary>
/// One APO in an FX slot; changing IsEnabled raises OnApoInfoChanged.
/// </summary>
public class ApoInfo(string guid, string className, bool isEnabled)
{
    private bool _isEnabled = isEnabled;

    public string Guid { get; } = guid;
    public string ClassName { get; } = className;

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Setting the same value raises nothing, so listeners see only real changes.
            if (_isEnabled == value)
                return;

            _isEnabled = value;
            OnApoInfoChanged?.Invoke(this, new ApoInfoEventArgs(this));
        }
    }

    public event EventHandler<ApoInfoEventArgs>? OnApoInfoChanged;
}
