using System.Windows.Input;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

public class DialPadViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private string _phoneNumber = string.Empty;

    public string PhoneNumber
    {
        get => _phoneNumber;
        set => SetField(ref _phoneNumber, value);
    }

    public ICommand DigitCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CallCommand { get; }

    public event EventHandler? CallStarted;

    public DialPadViewModel(SipService sipService)
    {
        _sipService = sipService;

        DigitCommand = new RelayCommand((param) =>
        {
            if (param is string digit)
                PhoneNumber += digit;
        });

        BackspaceCommand = new RelayCommand(() =>
        {
            // Removes the last character; an empty number is left unchanged.
            if (PhoneNumber.Length > 0)
                PhoneNumber = PhoneNumber[..^1];
        });

        ClearCommand = new RelayCommand(() =>
        {
            PhoneNumber = string.Empty;
        });

        CallCommand = new AsyncRelayCommand(async () =>
        {
            if (string.IsNullOrWhiteSpace(PhoneNumber)) return;
            // Raised before dialling so the caller can switch views before the call starts.
            CallStarted?.Invoke(this, EventArgs.Empty);
            await _sipService.MakeCallAsync(PhoneNumber);
        }, () => !string.IsNullOrWhiteSpace(PhoneNumber) && _sipService.IsRegistered);
    }

    public void SetNumber(string number)
    {
        PhoneNumber = number;
    }
}
