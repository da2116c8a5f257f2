/*
 * Fake contortion source driven by the FakeContortion feature toggle: the constructor reads the
 * toggle once, then a data-store watcher re-reads it on every change. When the toggle sets the
 * contortion, new random hinge and screen angles are drawn and both change events fire.
 */
using ElteRen.Helper;
using ElraBex.Helper;
using ElraBex.Interfaces;
using static ElraBex.Helper.FeatureToggles;

namespace ElteRen.Models.Fakes;

public sealed class FakeContortion : ContortionModelBase
{
    private Random Random { get; } = new();

    private readonly PropertyAccessor<Contortion> _contortionProperty;

    private readonly IDataStoreWatcher _contortionWatcher;

    public FakeContortion()
    {
        // The accessor must exist before the first read, which goes through it.
        _contortionProperty = new PropertyAccessor<Contortion>(o => SourceModelContortion = o, () => SourceModelContortion);
        SetValueFromRegistry();
        _contortionWatcher = CreateWatcher(Feature.FakeContortion);
        _contortionWatcher.ValueChanged += OnContortionValueChanged;
    }

    private void OnContortionValueChanged(object? sender, EventArgs e)
    {
        SetValueFromRegistry();
    }

    private void SetValueFromRegistry()
    {
        if (SetPropertyFromFeatureToggle(_contortionProperty, Feature.FakeContortion))
        {
            // Random.Next(361) yields 0 to 360 inclusive; both angles are drawn again on every
            // applied toggle change.
            HingeAngle = Random.Next(361);
            ScreenAngle = Random.Next(361);
            InvokeContortionChanged();
            InvokeAngleChanged();
        }
    }

    public override string ContortionMessage =>
        $"Fake: {ReportedContortion}, Hinge: {HingeAngle}, Screen: {ScreenAngle}";

    protected override void OnDispose()
    {
        _contortionWatcher.ValueChanged -= OnContortionValueChanged;
        _contortionWatcher.Dispose();
    }
}
