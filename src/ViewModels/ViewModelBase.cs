/*
 * Supplies property-change notification to the view models, plus a helper that runs an action on
 * the WPF dispatcher's thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace HelixPhone.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value skips both the assignment and the event and returns false, so callers can
        // tell whether anything changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected static void RunOnUI(Action action)
    {
        // Runs inline when already on the UI thread; otherwise queues the action without waiting.
        // With no current Application, the action never runs.
        if (Application.Current?.Dispatcher?.CheckAccess() == true)
            action();
        else
            Application.Current?.Dispatcher?.BeginInvoke(action);
    }
}
