using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Threading;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

/// <summary>
/// Holds the state of one active call and mirrors the SIP service's call events; call Detach before
/// discarding it so the handlers and timer are released.
/// </summary>
public class ActiveCallViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private readonly DispatcherTimer _durationTimer;
    private readonly Stopwatch _stopwatch = new();

    private string _remoteParty = string.Empty;
    private string _callStatus = string.Empty;
    private string _duration = "00:00";
    private bool _isMuted;
    private bool _isOnHold;
    private bool _showTransferPanel;
    private string _transferNumber = string.Empty;
    private string _dtmfInput = string.Empty;
    private bool _showDtmfPad;
    private bool _isInAttendedTransfer;

    public string RemoteParty
    {
        get => _remoteParty;
        set => SetField(ref _remoteParty, value);
    }

    public string CallStatus
    {
        get => _callStatus;
        set => SetField(ref _callStatus, value);
    }

    public string Duration
    {
        get => _duration;
        set => SetField(ref _duration, value);
    }

    public bool IsMuted
    {
        get => _isMuted;
        set => SetField(ref _isMuted, value);
    }

    public bool IsOnHold
    {
        get => _isOnHold;
        set => SetField(ref _isOnHold, value);
    }

    public bool ShowTransferPanel
    {
        get => _showTransferPanel;
        set => SetField(ref _showTransferPanel, value);
    }

    public bool IsInAttendedTransfer
    {
        get => _isInAttendedTransfer;
        set => SetField(ref _isInAttendedTransfer, value);
    }

    public string TransferNumber
    {
        get => _transferNumber;
        set => SetField(ref _transferNumber, value);
    }

    public string DtmfInput
    {
        get => _dtmfInput;
        set => SetField(ref _dtmfInput, value);
    }

    public bool ShowDtmfPad
    {
        get => _showDtmfPad;
        set => SetField(ref _showDtmfPad, value);
    }

    // Commands
    public ICommand MuteCommand { get; }
    public ICommand HoldCommand { get; }
    public ICommand HangupCommand { get; }
    public ICommand ToggleTransferPanelCommand { get; }
    public ICommand BlindTransferCommand { get; }
    public ICommand AttendedTransferCallCommand { get; }
    public ICommand CompleteTransferCommand { get; }
    public ICommand CancelTransferCommand { get; }
    public ICommand DtmfCommand { get; }
    public ICommand ToggleDtmfPadCommand { get; }

    public event EventHandler? CallTerminated;

    public ActiveCallViewModel(SipService sipService)
    {
        _sipService = sipService;
        _durationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _durationTimer.Tick += (_, _) =>
        {
            // The mm:ss format wraps at one hour, so a 61-minute call shows 01:00.
            Duration = _stopwatch.Elapsed.ToString(@"mm\:ss");
        };

        MuteCommand = new RelayCommand(() =>
        {
            _sipService.ToggleMute();
            // The flag is read back from the service rather than toggled locally, so it stays in
            // step with the real state.
            IsMuted = _sipService.IsMuted;
        });

        HoldCommand = new AsyncRelayCommand(async () =>
        {
            await _sipService.ToggleHoldAsync();
            IsOnHold = _sipService.IsOnHold;
        });

        HangupCommand = new RelayCommand(() =>
        {
            _sipService.Hangup();
        });

        ToggleTransferPanelCommand = new RelayCommand(() =>
        {
            ShowTransferPanel = !ShowTransferPanel;
            // Closing the panel also drops any typed number and cancels an attended transfer's
            // consult call, as the cancel button does.
            if (!ShowTransferPanel)
            {
                TransferNumber = string.Empty;
                if (IsInAttendedTransfer) CancelTransferCommand.Execute(null);
                IsInAttendedTransfer = false;
            }
        });

        BlindTransferCommand = new AsyncRelayCommand(async () =>
        {
            // Empty or blank targets are ignored without any message.
            if (string.IsNullOrWhiteSpace(TransferNumber)) return;
            await _sipService.BlindTransferAsync(TransferNumber);
            ShowTransferPanel = false;
            TransferNumber = string.Empty;
        });

        AttendedTransferCallCommand = new AsyncRelayCommand(async () =>
        {
            if (string.IsNullOrWhiteSpace(TransferNumber)) return;
            var success = await _sipService.StartAttendedTransferAsync(TransferNumber);
            // The UI only enters attended-transfer mode when the service reports the consult call
            // succeeded.
            if (success)
            {
                IsInAttendedTransfer = true;
                CallStatus = $"Talking to {TransferNumber} (transfer)";
            }
        });

        CompleteTransferCommand = new AsyncRelayCommand(async () =>
        {
            await _sipService.CompleteAttendedTransferAsync();
            IsInAttendedTransfer = false;
            ShowTransferPanel = false;
            TransferNumber = string.Empty;
        });

        CancelTransferCommand = new AsyncRelayCommand(async () =>
        {
            await _sipService.CancelAttendedTransferAsync();
            IsInAttendedTransfer = false;
            CallStatus = "Connected";
        });

        DtmfCommand = new AsyncRelayCommand(async (param) =>
        {
            if (param is not string digit) return;
            // Every key is appended to the shown input, even one that maps to tone 0.
            DtmfInput += digit;
            // Star maps to 10 and pound to 11; digits 0 to 9 map to themselves, and anything
            // unparsable sends 0.
            byte tone = digit switch
            {
                "*" => 10,
                "#" => 11,
                _ => byte.TryParse(digit, out var b) ? b : (byte)0
            };
            await _sipService.SendDtmfAsync(tone);
        });

        ToggleDtmfPadCommand = new RelayCommand(() =>
        {
            ShowDtmfPad = !ShowDtmfPad;
        });

        _sipService.CallStateChanged += OnCallStateChanged;
        _sipService.CallEnded += OnCallEnded;
    }

    private void OnCallStateChanged(object? sender, CallStateInfo info)
    {
        RunOnUI(() =>
        {
            RemoteParty = info.RemoteParty;
            CallStatus = info.State;

            // Timing starts only on Connected, so ringing time is not counted.
            if (info.State == "Connected")
            {
                _stopwatch.Restart();
                _durationTimer.Start();
            }
        });
    }

    private void OnCallEnded(object? sender, EventArgs e)
    {
        RunOnUI(() =>
        {
            _durationTimer.Stop();
            _stopwatch.Stop();
            Duration = "00:00";
            CallStatus = string.Empty;
            RemoteParty = string.Empty;
            IsMuted = false;
            IsOnHold = false;
            ShowTransferPanel = false;
            IsInAttendedTransfer = false;
            TransferNumber = string.Empty;
            DtmfInput = string.Empty;
            ShowDtmfPad = false;

            // Raised after every field is reset, so listeners see a clean state.
            CallTerminated?.Invoke(this, EventArgs.Empty);
        });
    }

    public void StartOutgoing(string number)
    {
        RemoteParty = number;
        CallStatus = "Calling...";
    }

    public void ShowError(string message)
    {
        CallStatus = message;
    }

    /// <summary>
    /// Incoming calls are treated as already answered, so timing starts at once.
    /// </summary>
    public void StartIncoming(string number, string name)
    {
        // Shows "Name (number)" when a name is given, otherwise just the number.
        RemoteParty = !string.IsNullOrEmpty(name) ? $"{name} ({number})" : number;
        CallStatus = "Connected";
        _stopwatch.Restart();
        _durationTimer.Start();
    }

    public void Detach()
    {
        _sipService.CallStateChanged -= OnCallStateChanged;
        _sipService.CallEnded -= OnCallEnded;
        _durationTimer.Stop();
    }
}
