/*
 * Base class of the list-row models: raises PropertyChanged for the property whose setter calls
 * Set, and only when the value really changes. The global using below lets the pages name the view
 * models without a using of their own.
 */
global using Aurora.App.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Aurora.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
