using System.Collections.ObjectModel;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

public class CallHistoryViewModel : ViewModelBase
{
    private readonly CallHistoryService _callHistoryService;
    private CallRecord? _selectedCall;

    public ObservableCollection<CallRecord> Calls { get; } = new();

    public CallRecord? SelectedCall
    {
        get => _selectedCall;
        set => SetField(ref _selectedCall, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand CallSelectedCommand { get; }

    public event EventHandler<string>? DialRequested;

    public CallHistoryViewModel(CallHistoryService callHistoryService)
    {
        _callHistoryService = callHistoryService;

        RefreshCommand = new AsyncRelayCommand(LoadCallsAsync);
        ClearHistoryCommand = new AsyncRelayCommand(ClearHistoryAsync);
        CallSelectedCommand = new RelayCommand(() =>
        {
            // Entries with no number cannot be redialled and are ignored.
            if (SelectedCall != null && !string.IsNullOrEmpty(SelectedCall.RemoteNumber))
            {
                DialRequested?.Invoke(this, SelectedCall.RemoteNumber);
            }
        });
    }

    /// <summary>
    /// Loads at most the latest 200 calls; the list is replaced on the UI thread because the query
    /// may resume elsewhere.
    /// </summary>
    public async Task LoadCallsAsync()
    {
        var calls = await _callHistoryService.GetCallsAsync(200);
        RunOnUI(() =>
        {
            Calls.Clear();
            foreach (var call in calls)
            {
                Calls.Add(call);
            }
        });
    }

    private async Task ClearHistoryAsync()
    {
        // The list is cleared only after the stored history is removed, so a failure leaves it
        // shown.
        await _callHistoryService.ClearHistoryAsync();
        RunOnUI(() => Calls.Clear());
    }
}
