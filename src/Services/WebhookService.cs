using System.Net.Http.Json;

namespace HelixPhone.Services;

/// <summary>
/// Posts status changes as JSON to the configured endpoint, with the API key as a Bearer token.
/// Nothing is sent while the URL is blank, and failures are logged, never thrown.
/// </summary>
public class WebhookService
{
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// How long FireStatusChangeSync may hold up its caller, which is often about to end the
    /// process.
    /// </summary>
    private static readonly TimeSpan SyncTimeout = TimeSpan.FromSeconds(3);

    private readonly SettingsService _settings;
    private readonly LogService _log;

    public WebhookService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Returns at once; the post runs in the background.
    /// </summary>
    public void FireStatusChange(string status, string? direction, string? remoteNumber, string? remoteName,
        string? callId, string username, int duration = 0)
    {
        _ = Task.Run(() => PostAsync(new
        {
            status,
            direction,
            remoteNumber,
            remoteName,
            callId,
            username,
            duration
        }, CancellationToken.None));
    }

    /// <summary>
    /// Waits for the post, up to a short timeout, so that "offline" still goes out when the
    /// caller ends the process next.
    /// </summary>
    public void FireStatusChangeSync(string status, string username)
    {
        using var cts = new CancellationTokenSource(SyncTimeout);
        try
        {
            Task.Run(() => PostAsync(new { status, username }, cts.Token)).Wait(SyncTimeout);
        }
        catch (Exception ex)
        {
            _log.Warn($"Webhook {status} not sent: {ex.Message}");
        }
    }

    private async Task PostAsync(object payload, CancellationToken ct)
    {
        var webhook = _settings.GetSettings().Webhook;
        if (string.IsNullOrWhiteSpace(webhook.EndpointUrl)) return;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, webhook.EndpointUrl)
            {
                Content = JsonContent.Create(payload)
            };
            if (!string.IsNullOrWhiteSpace(webhook.ApiKey))
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", webhook.ApiKey);
            }

            using var response = await HttpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _log.Warn($"Webhook post failed: {response.StatusCode}");
        }
        catch (Exception ex)
        {
            _log.Warn("Webhook post error: " + ex.Message);
        }
    }
}
