// A small replacement for the SIPSorcery package, written from HelixPhone's calls (NuGet does not
// serve the package here): registration with a registrar, and digest authentication (RFC 2617).
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP.App;

internal static class SIPDigest
{
    /// <summary>
    /// Answers a 401 or 407 challenge: the Authorization (or Proxy-Authorization) header for the
    /// request sent again, or null when the response holds no digest challenge.
    /// </summary>
    internal static KeyValuePair<string, string>? Answer(SIPResponse challenge, SIPRequest request, string username, string password)
    {
        bool proxy = challenge.StatusCode == 407;
        var text = challenge.Header.Get(proxy ? "Proxy-Authenticate" : "WWW-Authenticate");
        if (text == null || !text.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) return null;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     text.TrimStart()[6..], @"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]+))"))
            fields[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;

        var realm = fields.GetValueOrDefault("realm", string.Empty);
        var nonce = fields.GetValueOrDefault("nonce", string.Empty);
        var uri = request.URI.ToString();
        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{request.Method}:{uri}");
        var value = $"Digest username=\"{username}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\",algorithm=MD5";
        bool qopAuth = fields.TryGetValue("qop", out var qop) &&
                       qop.Split(',').Any(q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));
        if (qopAuth)
        {
            var cnonce = SIPTransport.NewTag();
            value += $",response=\"{Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}")}\",cnonce=\"{cnonce}\",nc=00000001,qop=auth";
        }
        else
        {
            value += $",response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"";
        }
        if (fields.TryGetValue("opaque", out var opaque)) value += $",opaque=\"{opaque}\"";
        return new(proxy ? "Proxy-Authorization" : "Authorization", value);
    }

    private static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}

/// <summary>
/// Keeps one user registered: registers, refreshes before the granted expiry runs out, and tries
/// again after a failure.
/// </summary>
public class SIPRegistrationUserAgent
{
    private readonly SIPTransport _transport;
    private readonly string _username;
    private readonly string _password;
    private readonly SIPURI _registrar;
    private readonly int _expiry;
    private readonly int _retryIntervalSeconds;
    private readonly int _maxRetryIntervalSeconds;
    private readonly int _attemptsBeforeBackoff;
    private readonly bool _usernameInContact;
    private readonly bool _stopOnFailure;
    private readonly string _callId = Guid.NewGuid().ToString();
    private readonly string _fromTag = SIPTransport.NewTag();
    private int _cseq;
    private CancellationTokenSource? _cts;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    /// <param name="server">The registrar as "host:port".</param>
    /// <param name="expiry">The registration time asked for, in seconds.</param>
    /// <param name="retryIntervalSeconds">The wait after a failure before the next try.</param>
    /// <param name="maxRetryIntervalSeconds">The longest wait between tries.</param>
    /// <param name="attemptsBeforeBackoff">Failures in a row after which each further wait doubles.</param>
    /// <param name="usernameInContact">The Contact names the user (sip:user@host:port) or not.</param>
    /// <param name="stopOnFailure">Stop after a failure instead of trying again.</param>
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int retryIntervalSeconds, int maxRetryIntervalSeconds, int attemptsBeforeBackoff, bool usernameInContact, bool stopOnFailure)
    {
        _transport = transport;
        _username = username;
        _password = password;
        _registrar = SIPURI.ParseSIPURIRelaxed(server);
        _expiry = expiry;
        _retryIntervalSeconds = retryIntervalSeconds;
        _maxRetryIntervalSeconds = maxRetryIntervalSeconds;
        _attemptsBeforeBackoff = attemptsBeforeBackoff;
        _usernameInContact = usernameInContact;
        _stopOnFailure = stopOnFailure;
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Stops refreshing and removes the registration (Expires 0). The REGISTER leaves before Stop
    /// returns, so it goes out even when the transport is shut down next.
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _ = RemoveAsync();
    }

    private async Task RemoveAsync()
    {
        var (resp, _) = await RegisterAsync(0);
        if (resp is { StatusCode: >= 200 and < 300 }) RegistrationRemoved?.Invoke(_registrar, resp);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            var (resp, error) = await RegisterAsync(_expiry);
            if (ct.IsCancellationRequested) return;
            TimeSpan wait;
            if (resp is { StatusCode: >= 200 and < 300 })
            {
                failures = 0;
                RegistrationSuccessful?.Invoke(_registrar, resp);
                // Refreshed at four fifths of the time the registrar granted.
                int granted = GrantedExpiry(resp) ?? _expiry;
                wait = TimeSpan.FromSeconds(Math.Max(1, granted * 4 / 5));
            }
            else
            {
                failures++;
                RegistrationFailed?.Invoke(_registrar, resp, error);
                if (_stopOnFailure) return;
                int backoff = Math.Max(0, failures - _attemptsBeforeBackoff);
                wait = TimeSpan.FromSeconds(Math.Min(_maxRetryIntervalSeconds, _retryIntervalSeconds * Math.Pow(2, backoff)));
            }
            try { await Task.Delay(wait, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static int? GrantedExpiry(SIPResponse resp) =>
        resp.Header.Contact?.Params.TryGetValue("expires", out var e) == true && int.TryParse(e, out var v) ? v : resp.Header.Expires;

    /// <summary>
    /// One REGISTER, answered once with credentials when challenged. Returns the final response,
    /// or null and the reason.
    /// </summary>
    private async Task<(SIPResponse?, string)> RegisterAsync(int expires)
    {
        try
        {
            var destination = await SIPTransport.ResolveAsync(_registrar);
            KeyValuePair<string, string>? auth = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var protocol = _transport.ChannelFor(_registrar.Protocol).Protocol;
                var contact = _transport.ContactFor(_usernameInContact ? _username : string.Empty, destination, protocol);
                var request = new SIPRequest
                {
                    Method = SIPMethodsEnum.REGISTER,
                    URI = new SIPURI { Host = _registrar.Host, Port = _registrar.Port, Parameters = contact.URI.Parameters },
                };
                var aor = new SIPURI { User = _username, Host = _registrar.Host };
                request.Header.From = new SIPFromHeader { URI = aor, Tag = _fromTag };
                request.Header.To = new SIPToHeader { URI = aor };
                request.Header.CallId = _callId;
                request.Header.CSeq = Interlocked.Increment(ref _cseq);
                request.Header.CSeqMethod = SIPMethodsEnum.REGISTER;
                request.Header.Contact = contact;
                request.Header.Expires = expires;
                if (auth != null) request.Header.Add(auth.Value.Key, auth.Value.Value);

                var resp = await _transport.SendRequestAsync(request, null, destination);
                if (resp == null) return (null, "No response from server");
                if (resp.StatusCode is 401 or 407 && auth == null)
                {
                    auth = SIPDigest.Answer(resp, request, _username, _password);
                    if (auth != null) continue;
                }
                return (resp, $"{resp.StatusCode} {resp.ReasonPhrase}");
            }
            return (null, "Authentication failed");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }
}
