/*
 * Minimal INotifyPropertyChanged base: property setters call SetValue, which stores a value and
 * raises PropertyChanged only when it differs from the current one.
 */
using System;
using System.Collections.Generic;

namespace UXDivers.Navigation;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected virtual T GetValue<T>(T field)
    {
        return field;
    }

    protected virtual bool SetValue<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        // Uses default equality, so assigning 5 over 5 returns false and raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
