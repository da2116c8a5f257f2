/*
 * Keeps a physical orientation and a display orientation. Each is a source value set by a subclass
 * plus an optional override. OrientationChanged and DisplayOrientationChanged carry the reported
 * value, which prefers the override. Assigning a different override, including clearing it to
 * null, raises the matching event even when the reported value ends up the same. Dispose calls the
 * subclass's OnDispose at most once.
 */
using System;
using ElteRen.Interfaces;
using Windows.Devices.Sensors;

namespace ElteRen.Models;

public abstract class OrientationModelBase : IProvideOrientation, IDisposable
{
    public abstract string OrientationMessage { get; }
    public abstract string DisplayOrientationMessage { get; }
    
    private bool _disposed = false;

    protected abstract void OnDispose();

    public event EventHandler<OrientationEventArgs>? OrientationChanged;
    protected void InvokeOrientationChanged()
    {
        OrientationChanged?.Invoke(this, new OrientationEventArgs(ReportedOrientation));
    }
    
    public event EventHandler<DisplayOrientationEventArgs>? DisplayOrientationChanged;
    protected void InvokeDisplayOrientationChanged()
    {
        DisplayOrientationChanged?.Invoke(this, new DisplayOrientationEventArgs(ReportedDisplayOrientation));
    }
    
    /// <summary>
    /// For example, with the source at Faceup and the override at NotRotated this reports
    /// NotRotated; clearing the override to null reports Faceup again.
    /// </summary>
    public SimpleOrientation ReportedOrientation => 
        OverriddenOrientation is not null ? OverriddenOrientation.Value : SourceModelOrientation;
    public SimpleOrientation? OverriddenOrientation
    {
        get => _overriddenOrientation;
        set
        {
            // Assigning the current value, null included, raises no event.
            if (_overriddenOrientation == value)
            {
                return;
            }
            _overriddenOrientation = value;
            InvokeOrientationChanged();
        }
    }
    /// <summary>
    /// It has no initializer, so it holds the enum's default value until a subclass assigns one.
    /// </summary>
    protected SimpleOrientation SourceModelOrientation { get; set; } 
    private SimpleOrientation? _overriddenOrientation = null;
    public DisplayOrientation ReportedDisplayOrientation => 
        OverriddenDisplayOrientation is not null ? OverriddenDisplayOrientation.Value : SourceModelDisplayOrientation;
    public DisplayOrientation? OverriddenDisplayOrientation
    {
        get => _overriddenDisplayOrientation;
        set
        {
            if (_overriddenDisplayOrientation == value)
            {
                return;
            }
            _overriddenDisplayOrientation = value;
            InvokeDisplayOrientationChanged();
        }
    }
    /// <summary>
    /// Landscape stands until a subclass reads the real display orientation.
    /// </summary>
    protected DisplayOrientation SourceModelDisplayOrientation { get; set; } = DisplayOrientation.Landscape;
    private DisplayOrientation? _overriddenDisplayOrientation = null;

    protected OrientationModelBase()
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
