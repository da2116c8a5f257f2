/*
 * Stores the hinge angle, screen angle and contortion that a subclass reads from its source.
 * ContortionChanged and AngleChanged each carry a snapshot of ReportedContortion and both angles.
 * ReportedContortion uses the override when one is set, otherwise the subclass's source value, and
 * assigning a different override fires ContortionChanged. Dispose runs the subclass's OnDispose at
 * most once.
 */
using System;
using ElteRen.Interfaces;

namespace ElteRen.Models;

public abstract class ContortionModelBase : IProvideContortion, IDisposable
{
    public abstract string ContortionMessage { get; }

    private bool _disposed = false;

    protected abstract void OnDispose();

    public event EventHandler<ContortionEventArgs>? ContortionChanged;
    protected void InvokeContortionChanged()
    {
        ContortionChanged?.Invoke(this, new ContortionEventArgs(ReportedContortion, ScreenAngle, HingeAngle));
    }

    public event EventHandler<ContortionEventArgs>? AngleChanged;
    protected void InvokeAngleChanged()
    {
        AngleChanged?.Invoke(this, new ContortionEventArgs(ReportedContortion, ScreenAngle, HingeAngle));
    }
    
    /// <summary>
    /// For example, with the source at Tent and the override at Closed this reports Closed; setting
    /// the override back to null reports Tent again.
    /// </summary>
    public Contortion ReportedContortion => 
        OverriddenContortion is not null ? OverriddenContortion.Value : SourceModelContortion;
    public Contortion? OverriddenContortion
    {
        get => _overriddenContortion;
        set
        {
            // Assigning the current value, null included, raises no event.
            if (_overriddenContortion == value)
            {
                return;
            }
            _overriddenContortion = value;
            InvokeContortionChanged();
        }
    }

    /// <summary>
    /// Clamshell and the 90 degree angles stand until a subclass writes new values.
    /// </summary>
    protected Contortion SourceModelContortion { get; set; } = Contortion.Clamshell;
    private Contortion? _overriddenContortion = null;
    
    public int HingeAngle { get; protected set; } = 90;

    public int ScreenAngle { get; protected set; } = 90;

    
    protected ContortionModelBase()
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // OnDispose runs only on the first call and only when disposing is true.
        if (_disposed) return;

        if (disposing)
        {
            OnDispose();
        }

        _disposed = true;
    }
}
