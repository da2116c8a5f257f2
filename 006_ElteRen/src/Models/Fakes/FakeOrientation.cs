/*
 * Fake orientation source whose device orientation and display orientation each come from their
 * own feature toggle. Each value is read once in the constructor and again whenever its data-store
 * watcher fires; its change event is raised only when SetPropertyFromFeatureToggle reports that it
 * set the property. The two constructor flags switch each half off independently.
 */
using ElteRen.Helper;
using ElraBex.Helper;
using ElraBex.Interfaces;
using Windows.Devices.Sensors;
using static ElraBex.Helper.FeatureToggles;

namespace ElteRen.Models.Fakes;

public sealed class FakeOrientation : OrientationModelBase
{
    /// <summary>
    /// When false, the toggle is never applied to the orientation, though its watcher is still
    /// created and subscribed.
    /// </summary>
    private readonly bool _useOrientation;
    private readonly bool _useDisplayOrientation;

    private readonly PropertyAccessor<SimpleOrientation> _orientationProperty;
    private readonly PropertyAccessor<DisplayOrientation> _displayOrientationProperty;

    private readonly IDataStoreWatcher _orientationWatcher;
    private readonly IDataStoreWatcher _displayOrientationWatcher;

    public FakeOrientation(bool useOrientation = true, bool useDisplayOrientation = true)
    {
        _useOrientation = useOrientation;
        _useDisplayOrientation = useDisplayOrientation;

        // Each accessor is built before its first read, which goes through it.
        _orientationProperty = new PropertyAccessor<SimpleOrientation>(o => SourceModelOrientation = o, () => SourceModelOrientation);
        SetOrientationFromRegistry();
        _orientationWatcher = CreateWatcher(Feature.FakeOrientation);
        _orientationWatcher.ValueChanged += OnOrientationValueChanged;
        
        _displayOrientationProperty = new PropertyAccessor<DisplayOrientation>(o => SourceModelDisplayOrientation = o, () => SourceModelDisplayOrientation);
        SetDisplayOrientationFromRegistry();
        _displayOrientationWatcher = CreateWatcher(Feature.FakeDisplayOrientation);
        _displayOrientationWatcher.ValueChanged += OnDisplayOrientationValueChanged;
    }

    private void OnOrientationValueChanged(object? sender, EventArgs e)
    {
        SetOrientationFromRegistry();
    }
    
    private void OnDisplayOrientationValueChanged(object? sender, EventArgs e)
    {
        SetDisplayOrientationFromRegistry();
    }

    private void SetOrientationFromRegistry()
    {
        // Checked on every read, so a disabled half keeps its value and never raises its change
        // event.
        if (!_useOrientation)
        {
            return;
        }

        if (SetPropertyFromFeatureToggle(_orientationProperty, Feature.FakeOrientation))
        {
            InvokeOrientationChanged();
        }
    }
    
    private void SetDisplayOrientationFromRegistry()
    {
        if (!_useDisplayOrientation)
        {
            return;
        }

        if (SetPropertyFromFeatureToggle(_displayOrientationProperty, Feature.FakeDisplayOrientation))
        {
            InvokeDisplayOrientationChanged();
        }
    }

    /// <summary>
    /// Both messages show the reported value prefixed with "Fake".
    /// </summary>
    public override string OrientationMessage => $"Fake: {ReportedOrientation}";

    public override string DisplayOrientationMessage => $"Fake: {ReportedDisplayOrientation}";

    /// <summary>
    /// Both watchers are always created in the constructor, so both are detached and disposed
    /// regardless of the flags.
    /// </summary>
    protected override void OnDispose()
    {
        _orientationWatcher.ValueChanged -= OnOrientationValueChanged;
        _orientationWatcher.Dispose();
        
        _displayOrientationWatcher.ValueChanged -= OnDisplayOrientationValueChanged;
        _displayOrientationWatcher.Dispose();
    }
}
