/*
 * Base for the models that views watch: SetField stores a value and notifies in one step, raising
 * PropertyChanged and then Changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenneFen;

/// <summary>Just enough for the views to redraw: every set notifies, and the result tells whether the
/// value changed.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    /// <summary>Raised after every property notification, for views that redraw as a whole.</summary>
    public event Action? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equality is checked before assignment; notification still fires when the value is equal,
        // so only the return value reports a real change.
        bool changed = !EqualityComparer<T>.Default.Equals(field, value);
        field = value;
        Notify(name);
        return changed;
    }

    protected void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        Changed?.Invoke();
    }
}
