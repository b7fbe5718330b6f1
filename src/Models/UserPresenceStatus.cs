namespace HelixPhone.Models;

/// <summary>
/// Available comes first: MainViewModel starts with the default value and the text "Available".
/// </summary>
public enum UserPresenceStatus
{
    Available,
    Busy,
    Away,
    Lunch,
    DoNotDisturb,
    Offline
}

public static class UserPresenceStatusExtensions
{
    /// <summary>
    /// The words the tray menu shows.
    /// </summary>
    public static string ToDisplayString(this UserPresenceStatus status) => status switch
    {
        UserPresenceStatus.DoNotDisturb => "Do Not Disturb",
        _ => status.ToString()
    };

    /// <summary>
    /// Lower snake case, like the call statuses SipService sends ("on_call").
    /// </summary>
    public static string ToWebhookString(this UserPresenceStatus status) => status switch
    {
        UserPresenceStatus.DoNotDisturb => "do_not_disturb",
        _ => status.ToString().ToLowerInvariant()
    };
}
