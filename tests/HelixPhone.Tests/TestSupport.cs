/*
 * Supplies shared fixtures for the phone tests. These are a per-process data folder set up before
 * any service runs, and a Phone that builds and wires the services over saved settings. There is
 * also a scripted SIP peer on loopback over UDP or TCP, and an HTTP sink that captures posted
 * requests. The peer's background reader fills an inbox that Next drains under a lock, with Add
 * pulsing any waiting caller. Tests drive the phone, pull the expected message, then answer it
 * with Reply or originate one with Request.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using HelixPhone.Data;
using HelixPhone.Models;
using HelixPhone.Services;

// The services keep settings, history and recordings in fixed places, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HelixPhone.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The process id gives each concurrent test run its own folder. The recording test reads its
    /// WAV files from under this path.
    /// </summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "helixphone-tests-" + Environment.ProcessId);

    /// <summary>
    /// LocalApplicationData is pointed at a temporary folder before any service is touched.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The folder must exist before anything writes under it. The variable redirects
        // LocalApplicationData where .NET resolves it through XDG_DATA_HOME, as on Linux.
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    /// <summary>
    /// Returns at once if the condition already holds. Otherwise it rechecks every 20 ms and throws
    /// TimeoutException once more than timeoutMs have passed.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// The services built and joined as App.Application_Startup joins them, over the given settings.
/// </summary>
internal sealed class Phone : IDisposable
{
    public readonly LogService Log = new();
    public readonly SettingsService Settings = new();
    public readonly CallHistoryService History;
    public readonly CallRecordingService Recording;
    public readonly SipService Sip;
    public readonly List<string> RegistrationStates = new();
    public readonly List<string> CallStates = new();

    public Phone(Action<AppSettings>? configure = null, SipPeer? server = null)
    {
        // Server defaults are filled in first and configure runs after, so a test can override any
        // of them. The result is saved before the services are built so they start from it.
        var settings = new AppSettings();
        if (server != null)
        {
            settings.Sip.Server = "127.0.0.1";
            settings.Sip.Port = server.Port;
            settings.Sip.Transport = server.Tcp ? "TCP" : "UDP";
            settings.Sip.Username = "1000";
            settings.Sip.Password = "secret";
            settings.Sip.DisplayName = "Test User";
        }
        configure?.Invoke(settings);
        new SettingsService().SaveSettings(settings);
        AppDbContext.EnsureCreated();

        History = new CallHistoryService(Log);
        Recording = new CallRecordingService(Settings, Log);
        Sip = new SipService(Settings, new AudioService(Log), new WebhookService(Settings, Log), Recording, Log);
        // The handlers lock the lists because SIP events can be raised on other threads while the
        // test reads them.
        Sip.RegistrationStateChanged += (_, s) => { lock (RegistrationStates) RegistrationStates.Add(s); };
        Sip.CallStateChanged += (_, s) => { lock (CallStates) CallStates.Add(s.State); };
    }

    public void Dispose() => Sip.Dispose();
}

/// <summary>
/// A SIP peer on 127.0.0.1 standing for the PBX: it records what the phone sends and answers as the
/// test tells it.
/// </summary>
internal sealed class SipPeer : IDisposable
{
    /// <summary>
    /// Exactly one of _udp or _listener is set, chosen by the tcp flag. _stream is the single
    /// accepted TCP connection and is null until the phone connects.
    /// </summary>
    private readonly UdpClient? _udp;
    private readonly TcpListener? _listener;
    private NetworkStream? _stream;
    /// <summary>
    /// Holds received messages not yet taken. It is guarded by locking the list itself, which is
    /// also the monitor Next waits on.
    /// </summary>
    private readonly List<(string Text, IPEndPoint From)> _inbox = new();
    /// <summary>
    /// Counter for generated Via branches, bumped atomically so each Request gets a distinct one.
    /// </summary>
    private int _branch;

    public bool Tcp { get; }
    public int Port { get; }

    public SipPeer(bool tcp = false)
    {
        Tcp = tcp;
        if (tcp)
        {
            // Port 0 lets the OS pick a free loopback port. That port is then published through
            // Port for the phone's settings.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(ReadTcp);
        }
        else
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
            _ = Task.Run(async () =>
            {
                // Receives until the client is disposed; ReceiveAsync then throws and the loop
                // ends.
                while (true)
                {
                    try
                    {
                        var r = await _udp.ReceiveAsync();
                        Add(Encoding.UTF8.GetString(r.Buffer), r.RemoteEndPoint);
                    }
                    catch (Exception) { return; }
                }
            });
        }
    }

    /// <summary>
    /// Accepts only the first connection, then splits the stream into messages. Each message needs
    /// a header block ending in a blank line plus Content-Length body characters. For example, a
    /// header ending at 100 with Content-Length 20 waits until 124 characters are buffered. Partial
    /// data stays in pending for the next read.
    /// </summary>
    private async Task ReadTcp()
    {
        var client = await _listener!.AcceptTcpClientAsync();
        _stream = client.GetStream();
        var pending = string.Empty;
        var buffer = new byte[65536];
        int n;
        while ((n = await _stream.ReadAsync(buffer)) > 0)
        {
            pending += Encoding.UTF8.GetString(buffer, 0, n);
            int end;
            while ((end = pending.IndexOf("\r\n\r\n", StringComparison.Ordinal)) >= 0)
            {
                // A message with no Content-Length header is taken as having an empty body.
                var length = int.Parse(Header(pending[..end], "Content-Length") ?? "0");
                if (pending.Length < end + 4 + length) break;
                Add(pending[..(end + 4 + length)], (IPEndPoint)client.Client.RemoteEndPoint!);
                pending = pending[(end + 4 + length)..];
            }
        }
    }

    private void Add(string text, IPEndPoint from)
    {
        // PulseAll wakes every waiting Next, and each one rescans for its own prefix.
        lock (_inbox) { _inbox.Add((text, from)); Monitor.PulseAll(_inbox); }
    }

    /// <summary>
    /// Takes the first message not yet taken whose start line begins with the prefix.
    /// </summary>
    public (string Text, IPEndPoint From) Next(string prefix, int timeoutMs = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (_inbox)
        {
            while (true)
            {
                // Messages that don't match stay in the inbox for later calls, so a test may take
                // messages out of arrival order.
                int i = _inbox.FindIndex(m => m.Text.StartsWith(prefix, StringComparison.Ordinal));
                if (i >= 0)
                {
                    var m = _inbox[i];
                    _inbox.RemoveAt(i);
                    return m;
                }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("no " + prefix);
                // Wait releases the lock until Add pulses or the remaining time runs out, and then
                // the loop rechecks.
                Monitor.Wait(_inbox, left);
            }
        }
    }

    /// <summary>
    /// Only looks: unlike Next, it removes nothing and does not wait.
    /// </summary>
    public bool Has(string prefix)
    {
        lock (_inbox) return _inbox.Any(m => m.Text.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the value from the first line that starts with the header name, ignoring case.
    /// Whitespace after the colon and a trailing CR are dropped, and the result is null when no
    /// such line exists.
    /// </summary>
    public static string? Header(string message, string name) =>
        Regex.Match(message, $@"^{name}:\s*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } m
            ? m.Groups[1].Value : null;

    /// <summary>
    /// Returns everything after the first blank line.
    /// </summary>
    public static string Body(string message) => message[(message.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..];

    public void Send(IPEndPoint to, string startLine, string headers, string body = "")
    {
        // Trailing whitespace of the headers is trimmed so Content-Length, counted in UTF-8 bytes,
        // always sits on its own line before the blank separator. Over TCP the bytes go to the one
        // accepted stream and the endpoint is ignored.
        var bytes = Encoding.UTF8.GetBytes(
            $"{startLine}\r\n{headers.TrimEnd()}\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}");
        if (Tcp) _stream!.Write(bytes);
        else _udp!.Send(bytes, to);
    }

    /// <summary>
    /// Answers a request; the To header gets the peer's tag when it has none.
    /// </summary>
    public void Reply((string Text, IPEndPoint From) request, int code, string reason, string headers = "", string body = "")
    {
        var r = request.Text;
        // Each Via line is copied in order. The match stops at the CR, so the LF is appended back.
        var vias = string.Concat(Regex.Matches(r, @"^Via:.*?\r$", RegexOptions.Multiline).Select(m => m.Value + "\n"));
        var to = Header(r, "To")!;
        // A 100 response keeps the To header untagged, while any higher code adds tag=peer. The
        // attended-transfer test expects that tag as the Replaces to-tag.
        if (!to.Contains("tag=") && code > 100) to += ";tag=peer";
        Send(request.From, $"SIP/2.0 {code} {reason}",
            $"{vias}From: {Header(r, "From")}\r\nTo: {to}\r\nCall-ID: {Header(r, "Call-ID")}\r\nCSeq: {Header(r, "CSeq")}\r\n{headers}", body);
    }

    /// <summary>
    /// A request from the peer to the phone, with the given Call-ID and CSeq, in a new transaction
    /// unless a branch is given.
    /// </summary>
    public void Request(IPEndPoint phone, string method, string callId, int cseq, string headers = "", string body = "",
        string? branch = null)
    {
        var transport = Tcp ? "TCP" : "UDP";
        // The request URI names user 1000 at the phone's endpoint. With no branch given, a fresh
        // one such as z9hG4bKpeer1 starts a new transaction.
        Send(phone, $"{method} sip:1000@{phone} SIP/2.0",
            $"Via: SIP/2.0/{transport} 127.0.0.1:{Port};branch={branch ?? "z9hG4bKpeer" + Interlocked.Increment(ref _branch)}\r\n" +
            $"Max-Forwards: 70\r\nCall-ID: {callId}\r\nCSeq: {cseq} {method}\r\n{headers}", body);
    }

    /// <summary>
    /// Registers the phone, accepting it at once, and returns the phone's Contact address.
    /// </summary>
    public IPEndPoint Register(Phone phone)
    {
        // The phone must send REGISTER before Next can see it. The reply echoes its Contact with a
        // one-hour expiry. The returned endpoint is the dotted IPv4 address and port after the @
        // in that Contact.
        phone.Sip.Register();
        var reg = Next("REGISTER");
        Reply(reg, 200, "OK", $"Contact: {Header(reg.Text, "Contact")};expires=3600\r\n");
        var m = Regex.Match(Header(reg.Text, "Contact")!, @"@([\d.]+):(\d+)");
        return new IPEndPoint(IPAddress.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    /// <summary>
    /// The format list defaults to PCMU and telephone-event. Both rtpmap lines are always included,
    /// whatever formats lists.
    /// </summary>
    public static string Sdp(int rtpPort, string formats = "0 101") =>
        $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {rtpPort} RTP/AVP {formats}\r\n" +
        "a=rtpmap:0 PCMU/8000\r\na=rtpmap:101 telephone-event/8000\r\n";

    public void Dispose()
    {
        _udp?.Dispose();
        _listener?.Stop();
        _stream?.Dispose();
    }
}

/// <summary>
/// An HTTP listener on 127.0.0.1 that keeps each request's authorization header and body.
/// </summary>
internal sealed class HttpSink : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly BlockingCollection<(string Auth, string Body)> Requests = new();
    public string Url { get; }

    public HttpSink()
    {
        // A throwaway TcpListener on port 0 finds a free port, which is released so HttpListener
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Latin-1 maps each byte to one character, so binary bodies such as a WAV upload
                // stay searchable as text.
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.Latin1);
                // A missing Authorization header is stored as an empty string.
                Requests.Add((ctx.Request.Headers["Authorization"] ?? string.Empty, await reader.ReadToEndAsync()));
                ctx.Response.StatusCode = 200;
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Blocks up to timeoutMs for the next captured request and throws TimeoutException if none
    /// arrives.
    /// </summary>
    public (string Auth, string Body) Take(int timeoutMs = 5000) =>
        Requests.TryTake(out var r, timeoutMs) ? r : throw new TimeoutException("no request");

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which ends the loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
