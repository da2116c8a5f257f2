/*
 * Feeds contortion state from UDP instead of local sensors. It listens on the shared UdpSubscriber
 * and ignores every payload type except ContortionEventArgs. It stores the received hinge angle,
 * screen angle and contortion, then raises the base class change events only for values that
 * actually changed.
 */
using ElteRen.Helper;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;

namespace ElteRen.Models;

public sealed class UdpContortion : ContortionModelBase
{
    public override string ContortionMessage => $"UDP: {ReportedContortion}, Hinge: {HingeAngle}, Screen: {ScreenAngle}";

    private UdpSubscriber Subscriber { get; }

    public UdpContortion(UdpSubscriber subscriber)
    {
        LogHelper.Logger.LogInformation("Sourcing sensor data from UDP");
        subscriber.OnPayloadArrived += SubscriberOnOnPayloadArrived;
        Subscriber = subscriber;
    }

    private void SubscriberOnOnPayloadArrived(object sender, UdpPayloadEventArgs e)
    {
        if (e.Payload.Type != typeof(ContortionEventArgs))
        {
            return;
        }

        // A payload that does not deserialize is dropped, and the current state is kept.
        if (JsonHelper.ToObject<ContortionEventArgs>(e.Payload.Data) is not ContortionEventArgs state)
        {
            return;
        }

        // The old values are saved before being overwritten so the comparisons below can spot a
        // change. For example, hinge 90 then 120 raises AngleChanged, while the same contortion
        // raises nothing else.
        var hingeAngle = HingeAngle;
        var screenAngle = ScreenAngle;
        var contortion = SourceModelContortion;

        HingeAngle = state.HingeAngle;
        ScreenAngle = state.ScreenAngle;
        SourceModelContortion = state.Contortion;

        if (hingeAngle != HingeAngle || screenAngle != ScreenAngle)
        {
            LogHelper.Logger.LogInformation("UDP received new angles: HingeAngle {hinge}, ScreenAngle {screen}", HingeAngle, ScreenAngle);
            InvokeAngleChanged();
        }

        // This check is independent of the angle check, so one payload can raise both events.
        if (contortion != SourceModelContortion)
        {
            LogHelper.Logger.LogInformation("UDP received new contortion: {Contortion}", SourceModelContortion);
            InvokeContortionChanged();
        }
    }

    protected override void OnDispose()
    {
        // The subscriber is shared and outlives this object, so the handler must be removed here.
        Subscriber.OnPayloadArrived -= SubscriberOnOnPayloadArrived;
    }
}
