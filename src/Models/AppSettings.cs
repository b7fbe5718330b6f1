namespace HelixPhone.Models;

/// <summary>
/// Everything SettingsService keeps in settings.json. Each section is a new object by default, so a
/// file that lacks one still loads with that section's defaults.
/// </summary>
public class AppSettings
{
    public SipSettings Sip { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public WebhookSettings Webhook { get; set; } = new();
    public CrmSettings Crm { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
}

public class SipSettings
{
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    /// <summary>
    /// "UDP" or "TCP"; anything other than "TCP" is used as UDP.
    /// </summary>
    public string Transport { get; set; } = "UDP";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int RegistrationExpiry { get; set; } = 3600;
}

public class AudioSettings
{
    public int InputDeviceIndex { get; set; }
    public int OutputDeviceIndex { get; set; }
    public int Volume { get; set; } = 100;
}

public class WebhookSettings
{
    public string EndpointUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class CrmSettings
{
    public bool Enabled { get; set; }
    public string LookupUrl { get; set; } = string.Empty;
}

public class RecordingSettings
{
    public bool Enabled { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}

public class GeneralSettings
{
    public bool CloseToTray { get; set; } = true;
    public bool AutoRegister { get; set; } = true;
}
