/*
 * Feeds device and display orientation from UDP payloads on the shared UdpSubscriber. Each kind
 * can be switched off through a constructor flag; the host registration uses the defaults, which
 * enable both. The display orientation starts from the local display reading until a UDP value
 * arrives, and the display message shows which source the current value came from. Change events
 * fire only when a value changes, except for the first UDP display value.
 */
using ElteRen.Helper;
using ElraBex.Helper;
using Microsoft.Extensions.Logging;
using Windows.Devices.Sensors;

namespace ElteRen.Models;

public sealed class UdpOrientation : OrientationModelBase
{
    private readonly bool _useOrientation;
    private readonly bool _useDisplayOrientation;
    /// <summary>
    /// Stays false until a display orientation payload deserializes, and never goes back to false.
    /// </summary>
    private bool _udpDisplayOrientationReceived;
    public override string OrientationMessage => $"UDP: {ReportedOrientation}";
    public override string DisplayOrientationMessage
    {
        get
        {
            if (!_udpDisplayOrientationReceived)
            {
                return $"UDP: None received,  Local: {ReportedDisplayOrientation}";
            }

            return $"UDP: {ReportedDisplayOrientation}";
        }
    }

    private UdpSubscriber Subscriber { get; }

    public UdpOrientation(UdpSubscriber subscriber, bool useOrientation = true, bool useDisplayOrientation = true)
    {
        _useOrientation = useOrientation;
        _useDisplayOrientation = useDisplayOrientation;
        subscriber.OnPayloadArrived += SubscriberOnOnPayloadArrived;
        Subscriber = subscriber;
        // Seeds the display orientation locally so it has a value before any UDP data arrives.
        SourceModelDisplayOrientation = DisplayOrientationHelper.GetDisplayOrientation();
    }

    private void SubscriberOnOnPayloadArrived(object sender, UdpPayloadEventArgs e)
    {
        // A payload whose kind is turned off falls through both branches and is ignored.
        if (e.Payload.Type == typeof(OrientationEventArgs) && _useOrientation)
        {
            if (JsonHelper.ToObject<OrientationEventArgs>(e.Payload.Data) is OrientationEventArgs orientationState)
            {
                var orientation = SourceModelOrientation;
                SourceModelOrientation = orientationState.Orientation;

                if (orientation != SourceModelOrientation)
                {
                    LogHelper.Logger.LogInformation("UDP received orientation: {Orientation}", SourceModelOrientation);
                    InvokeOrientationChanged();
                }
            }
        }
        else if (e.Payload.Type == typeof(DisplayOrientationEventArgs) && _useDisplayOrientation)
        {
            if (JsonHelper.ToObject<DisplayOrientationEventArgs>(e.Payload.Data) is DisplayOrientationEventArgs displayOrientationState)
            {
                var displayOrientation = SourceModelDisplayOrientation;
                SourceModelDisplayOrientation = displayOrientationState.Orientation;

                // The first UDP display value always raises the event even if it matches the local
                // seed, so listeners learn that the source has switched to UDP.
                if (!_udpDisplayOrientationReceived || displayOrientation != SourceModelDisplayOrientation)
                {
                    LogHelper.Logger.LogInformation("UDP received display orientation: {DisplayOrientation}", SourceModelDisplayOrientation);
                    InvokeDisplayOrientationChanged();
                }
                _udpDisplayOrientationReceived = true;
            }
        }
    }

    protected override void OnDispose()
    {
        // Detaches from the shared subscriber, which outlives this object.
        Subscriber.OnPayloadArrived -= SubscriberOnOnPayloadArrived;
    }
}
