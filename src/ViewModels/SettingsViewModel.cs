/*
 * Presents the application settings as flat editable properties. They are loaded from
 * SettingsService in the constructor and written back by Save as a newly built AppSettings object.
 * The view model also fills the input and output device lists from AudioService and can play a
 * test tone on the selected output. Messages put in SaveStatus clear themselves on a timer through
 * RunOnUI.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using HelixPhone.Models;
using HelixPhone.Services;

namespace HelixPhone.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly AudioService _audioService;
    private readonly SipService _sipService;

    // SIP
    private string _sipServer = string.Empty;
    public string SipServer { get => _sipServer; set => SetField(ref _sipServer, value); }

    /// <summary>
    /// Initial values such as 5060, 3600 and 100 apply only until LoadSettings, at the end of the
    /// constructor, copies the stored values over every property.
    /// </summary>
    private int _sipPort = 5060;
    public int SipPort { get => _sipPort; set => SetField(ref _sipPort, value); }

    private string _sipTransport = "UDP";
    public string SipTransport { get => _sipTransport; set => SetField(ref _sipTransport, value); }

    private string _sipUsername = string.Empty;
    public string SipUsername { get => _sipUsername; set => SetField(ref _sipUsername, value); }

    private string _sipPassword = string.Empty;
    public string SipPassword { get => _sipPassword; set => SetField(ref _sipPassword, value); }

    private string _sipDisplayName = string.Empty;
    public string SipDisplayName { get => _sipDisplayName; set => SetField(ref _sipDisplayName, value); }

    private int _sipRegistrationExpiry = 3600;
    public int SipRegistrationExpiry { get => _sipRegistrationExpiry; set => SetField(ref _sipRegistrationExpiry, value); }

    // Audio
    private int _selectedInputIndex;
    public int SelectedInputIndex { get => _selectedInputIndex; set => SetField(ref _selectedInputIndex, value); }

    private int _selectedOutputIndex;
    /// <summary>
    /// A position in OutputDevices rather than an NAudio device number; TestAudio maps it through
    /// the list entry's Index.
    /// </summary>
    public int SelectedOutputIndex { get => _selectedOutputIndex; set => SetField(ref _selectedOutputIndex, value); }

    private int _volume = 100;
    public int Volume { get => _volume; set => SetField(ref _volume, value); }

    // Webhook
    private string _webhookUrl = string.Empty;
    public string WebhookUrl { get => _webhookUrl; set => SetField(ref _webhookUrl, value); }

    private string _webhookApiKey = string.Empty;
    public string WebhookApiKey { get => _webhookApiKey; set => SetField(ref _webhookApiKey, value); }

    // CRM
    private bool _crmEnabled;
    public bool CrmEnabled { get => _crmEnabled; set => SetField(ref _crmEnabled, value); }

    private string _crmLookupUrl = string.Empty;
    public string CrmLookupUrl { get => _crmLookupUrl; set => SetField(ref _crmLookupUrl, value); }

    // Recording
    private bool _recordingEnabled;
    public bool RecordingEnabled { get => _recordingEnabled; set => SetField(ref _recordingEnabled, value); }

    private string _recordingUploadUrl = string.Empty;
    public string RecordingUploadUrl { get => _recordingUploadUrl; set => SetField(ref _recordingUploadUrl, value); }

    private string _recordingApiKey = string.Empty;
    public string RecordingApiKey { get => _recordingApiKey; set => SetField(ref _recordingApiKey, value); }

    // General
    private bool _closeToTray = true;
    public bool CloseToTray { get => _closeToTray; set => SetField(ref _closeToTray, value); }

    private bool _autoRegister = true;
    public bool AutoRegister { get => _autoRegister; set => SetField(ref _autoRegister, value); }

    // Devices
    public ObservableCollection<AudioDevice> InputDevices { get; } = new();
    public ObservableCollection<AudioDevice> OutputDevices { get; } = new();
    public ObservableCollection<string> TransportOptions { get; } = new() { "UDP", "TCP" };

    // Status
    private string _saveStatus = string.Empty;
    public string SaveStatus { get => _saveStatus; set => SetField(ref _saveStatus, value); }

    public ICommand SaveCommand { get; }
    public ICommand TestAudioCommand { get; }
    public ICommand RefreshDevicesCommand { get; }

    /// <summary>
    /// Raised after SaveSettings returns and SaveStatus has been set.
    /// </summary>
    public event EventHandler? SettingsSaved;

    public SettingsViewModel(SettingsService settingsService, AudioService audioService, SipService sipService)
    {
        _settingsService = settingsService;
        _audioService = audioService;
        _sipService = sipService;

        SaveCommand = new RelayCommand(Save);
        TestAudioCommand = new RelayCommand(TestAudio);
        RefreshDevicesCommand = new RelayCommand(RefreshDevices);

        // RefreshDevices runs before LoadSettings, so both device collections are filled by the
        // time the stored selected indices are assigned.
        RefreshDevices();
        LoadSettings();
    }

    private void LoadSettings()
    {
        var s = _settingsService.GetSettings();
        SipServer = s.Sip.Server;
        SipPort = s.Sip.Port;
        SipTransport = s.Sip.Transport;
        SipUsername = s.Sip.Username;
        SipPassword = s.Sip.Password;
        SipDisplayName = s.Sip.DisplayName;
        SipRegistrationExpiry = s.Sip.RegistrationExpiry;
        SelectedInputIndex = s.Audio.InputDeviceIndex;
        SelectedOutputIndex = s.Audio.OutputDeviceIndex;
        Volume = s.Audio.Volume;
        WebhookUrl = s.Webhook.EndpointUrl;
        WebhookApiKey = s.Webhook.ApiKey;
        CrmEnabled = s.Crm.Enabled;
        CrmLookupUrl = s.Crm.LookupUrl;
        RecordingEnabled = s.Recording.Enabled;
        RecordingUploadUrl = s.Recording.UploadUrl;
        RecordingApiKey = s.Recording.ApiKey;
        CloseToTray = s.General.CloseToTray;
        AutoRegister = s.General.AutoRegister;
    }

    /// <summary>
    /// Clears and refills both collections without adjusting the selected indices, so after a
    /// device change an index can refer to a different entry or to none.
    /// </summary>
    public void RefreshDevices()
    {
        InputDevices.Clear();
        foreach (var d in _audioService.GetInputDevices())
            InputDevices.Add(d);

        OutputDevices.Clear();
        foreach (var d in _audioService.GetOutputDevices())
            OutputDevices.Add(d);
    }

    private void Save()
    {
        // The stored settings are replaced by an object built solely from this view model's
        // current property values.
        var settings = new AppSettings
        {
            Sip = new SipSettings
            {
                Server = SipServer,
                Port = SipPort,
                Transport = SipTransport,
                Username = SipUsername,
                Password = SipPassword,
                DisplayName = SipDisplayName,
                RegistrationExpiry = SipRegistrationExpiry
            },
            Audio = new AudioSettings
            {
                InputDeviceIndex = SelectedInputIndex,
                OutputDeviceIndex = SelectedOutputIndex,
                Volume = Volume
            },
            Webhook = new WebhookSettings
            {
                EndpointUrl = WebhookUrl,
                ApiKey = WebhookApiKey
            },
            Crm = new CrmSettings
            {
                Enabled = CrmEnabled,
                LookupUrl = CrmLookupUrl
            },
            Recording = new RecordingSettings
            {
                Enabled = RecordingEnabled,
                UploadUrl = RecordingUploadUrl,
                ApiKey = RecordingApiKey
            },
            General = new GeneralSettings
            {
                CloseToTray = CloseToTray,
                AutoRegister = AutoRegister
            }
        };

        _settingsService.SaveSettings(settings);
        SaveStatus = "Settings saved";
        SettingsSaved?.Invoke(this, EventArgs.Empty);

        // Clear status after 3 seconds
        Task.Delay(3000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }

    private void TestAudio()
    {
        // A position outside the list becomes -1. Example: with 3 output devices,
        // SelectedOutputIndex 3 or -1 both pass -1 as the device number.
        var deviceIndex = SelectedOutputIndex >= 0 && SelectedOutputIndex < OutputDevices.Count
            ? OutputDevices[SelectedOutputIndex].Index
            : -1;

        if (_audioService.TestAudio(deviceIndex))
        {
            SaveStatus = "Playing test tone...";
        }
        else
        {
            SaveStatus = "Audio test failed";
        }

        // The message clears after 2 seconds, well after the 500 ms tone has ended.
        Task.Delay(2000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }
}
