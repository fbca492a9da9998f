/*
 * Base for bindable objects: derived property setters call SetProperty, which stores the new value
 * and raises PropertyChanged under the caller's property name only when the value really changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FieldbusAnalyzer.App.Mvvm;

public abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The name defaults to the calling member's name. Pass it explicitly to announce a different,
    /// computed property.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores the value and raises PropertyChanged; returns false when it was unchanged.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the type's default equality, so a reference type without its own Equals is compared
        // by reference, and changing the contents of the same object raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
