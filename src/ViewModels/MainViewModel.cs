/*
 * Shell view model that owns the four child view models and switches CurrentView between them
 * through commands and child events. It mirrors SipService events into bindable state:
 * registration text, the in-call flag and the incoming-call banner. SIP events may arrive off the
 * UI thread, so each handler routes its updates through RunOnUI. Answering shows the active-call
 * view, answers through SipService, then may open a CRM lookup page. Presence changes are stored
 * locally and sent to WebhookService together with the configured SIP username.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private readonly WebhookService _webhookService;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Holds the child view model currently shown; the constructor ends by setting it to DialPadVM.
    /// </summary>
    private ViewModelBase _currentView;
    private string _registrationStatus = "Not registered";
    private UserPresenceStatus _userStatus;
    private string _statusText = "Available";

    public ViewModelBase CurrentView
    {
        get => _currentView;
        set => SetField(ref _currentView, value);
    }

    public string RegistrationStatus
    {
        get => _registrationStatus;
        set => SetField(ref _registrationStatus, value);
    }

    public UserPresenceStatus UserStatus
    {
        get => _userStatus;
        // StatusText is rewritten on every assignment, even when SetField finds the value
        // unchanged, so the display text always follows the enum.
        set
        {
            SetField(ref _userStatus, value);
            StatusText = value.ToDisplayString();
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    private bool _isInCall;
    public bool IsInCall
    {
        get => _isInCall;
        set => SetField(ref _isInCall, value);
    }

    private bool _showIncomingCall;
    public bool ShowIncomingCall
    {
        get => _showIncomingCall;
        set => SetField(ref _showIncomingCall, value);
    }
    private string _incomingCallerName = string.Empty;
    public string IncomingCallerName
    {
        get => _incomingCallerName;
        set => SetField(ref _incomingCallerName, value);
    }

    private string _incomingCallerNumber = string.Empty;
    public string IncomingCallerNumber
    {
        get => _incomingCallerNumber;
        set => SetField(ref _incomingCallerNumber, value);
    }

    public DialPadViewModel DialPadVM { get; }
    public ActiveCallViewModel ActiveCallVM { get; }
    public CallHistoryViewModel CallHistoryVM { get; }
    public SettingsViewModel SettingsVM { get; }

    public ICommand ShowDialPadCommand { get; }
    public ICommand ShowCallHistoryCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand AnswerIncomingCommand { get; }
    public ICommand RejectIncomingCommand { get; }
    public ICommand SetStatusCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand UnregisterCommand { get; }

    public MainViewModel(
        SipService sipService,
        AudioService audioService,
        WebhookService webhookService,
        CallHistoryService callHistoryService,
        SettingsService settingsService,
        LogService logService)
    {
        _sipService = sipService;
        _webhookService = webhookService;
        _settingsService = settingsService;

        // The dial pad, active-call view and settings all receive the same SipService instance, so
        // calls started in one are controlled through the same service in another.
        DialPadVM = new DialPadViewModel(sipService);
        ActiveCallVM = new ActiveCallViewModel(sipService);
        CallHistoryVM = new CallHistoryViewModel(callHistoryService);
        SettingsVM = new SettingsViewModel(settingsService, audioService, sipService);

        ShowDialPadCommand = new RelayCommand(() => CurrentView = DialPadVM);
        // The view switches first so the history page appears at once, and its list then loads
        // asynchronously.
        ShowCallHistoryCommand = new AsyncRelayCommand(async () =>
        {
            CurrentView = CallHistoryVM;
            await CallHistoryVM.LoadCallsAsync();
        });
        ShowSettingsCommand = new RelayCommand(() => CurrentView = SettingsVM);

        AnswerIncomingCommand = new AsyncRelayCommand(AnswerIncomingAsync);
        RejectIncomingCommand = new AsyncRelayCommand(RejectIncomingAsync);
        // Ignores a parameter that is not a string or does not parse as a UserPresenceStatus name.
        SetStatusCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<UserPresenceStatus>(s, out var status))
                SetUserStatus(status);
        });
        RegisterCommand = new RelayCommand(() => _sipService.Register());
        UnregisterCommand = new RelayCommand(() => _sipService.Unregister());

        // Subscribe to SIP events
        _sipService.RegistrationStateChanged += (_, status) =>
            RunOnUI(() => RegistrationStatus = status);

        _sipService.IncomingCallReceived += OnIncomingCall;
        _sipService.IncomingCallCancelled += OnIncomingCallCancelled;
        _sipService.CallStateChanged += OnCallStateChanged;
        _sipService.CallEnded += OnCallEnded;
        _sipService.ErrorOccurred += (_, msg) => RunOnUI(() => ActiveCallVM.ShowError(msg));

        // DialPadVM.PhoneNumber is read when the queued UI callback runs, not when the event was
        // raised.
        DialPadVM.CallStarted += (_, _) => RunOnUI(() =>
        {
            IsInCall = true;
            ActiveCallVM.StartOutgoing(DialPadVM.PhoneNumber);
            CurrentView = ActiveCallVM;
        });

        ActiveCallVM.CallTerminated += (_, _) => RunOnUI(() =>
        {
            IsInCall = false;
            CurrentView = DialPadVM;
        });

        CallHistoryVM.DialRequested += (_, number) => RunOnUI(() =>
        {
            DialPadVM.SetNumber(number);
            CurrentView = DialPadVM;
        });

        SettingsVM.SettingsSaved += (_, _) =>
        {
        };

        CurrentView = DialPadVM;
    }

    /// <summary>
    /// Registers only when AutoRegister is on and a non-blank server is configured, calling
    /// Initialize before Register.
    /// </summary>
    public void InitializeOnStartup()
    {
        var settings = _settingsService.GetSettings();
        if (settings.General.AutoRegister && !string.IsNullOrWhiteSpace(settings.Sip.Server))
        {
            _sipService.Initialize();
            _sipService.Register();
        }
    }

    private void OnIncomingCall(object? sender, IncomingCallInfo info)
    {
        RunOnUI(() =>
        {
            IncomingCallerName = info.CallerName;
            IncomingCallerNumber = info.CallerNumber;
            ShowIncomingCall = true;
        });
    }

    private void OnIncomingCallCancelled(object? sender, IncomingCallInfo info)
    {
        RunOnUI(() =>
        {
            ShowIncomingCall = false;
            IncomingCallerName = string.Empty;
            IncomingCallerNumber = string.Empty;
        });
    }

    /// <summary>
    /// Any state change sets IsInCall to true, whatever the info holds; only OnCallEnded and
    /// CallTerminated clear it.
    /// </summary>
    private void OnCallStateChanged(object? sender, CallStateInfo info)
    {
        RunOnUI(() => IsInCall = true);
    }

    private void OnCallEnded(object? sender, EventArgs e)
    {
        RunOnUI(() =>
        {
            IsInCall = false;

            // Leaves the view only when it is the active-call view; if the user has moved to
            // history or settings, that view stays.
            if (CurrentView == ActiveCallVM)
                CurrentView = DialPadVM;

            // After a call ends, any presence other than Available is sent to the webhook again,
            // with the current SIP username.
            if (_userStatus != UserPresenceStatus.Available)
                _webhookService.FireStatusChange(_userStatus.ToWebhookString(), null, null, null, null, _settingsService.GetSettings().Sip.Username);
        });
    }

    /// <summary>
    /// The active-call view is shown before AnswerCallAsync completes, so it stays on screen even
    /// if answering fails.
    /// </summary>
    private async Task AnswerIncomingAsync()
    {
        ShowIncomingCall = false;
        IsInCall = true;
        ActiveCallVM.StartIncoming(IncomingCallerNumber, IncomingCallerName);
        CurrentView = ActiveCallVM;
        await _sipService.AnswerCallAsync();

        // Open CRM if enabled
        var crm = _settingsService.GetSettings().Crm;
        if (crm.Enabled && !string.IsNullOrWhiteSpace(crm.LookupUrl))
        {
            var phone = Uri.EscapeDataString(IncomingCallerNumber);
            // Example: caller "+1 555" escapes to "%2B1%20555"; the template "search?q={phone}"
            // becomes "search?q=%2B1%20555", and a template without {phone} has the escaped number
            // appended.
            var url = crm.LookupUrl.Contains("{phone}")
                ? crm.LookupUrl.Replace("{phone}", phone)
                : crm.LookupUrl + phone;
            // UseShellExecute hands the URL to the operating system, which opens it with its
            // default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    private async Task RejectIncomingAsync()
    {
        ShowIncomingCall = false;
        await _sipService.RejectCallAsync();
    }

    /// <summary>
    /// Sends a webhook on every call, even when the status is unchanged.
    /// </summary>
    public void SetUserStatus(UserPresenceStatus status)
    {
        UserStatus = status;

        _webhookService.FireStatusChange(status.ToWebhookString(), null, null, null, null, _settingsService.GetSettings().Sip.Username);
    }
}
