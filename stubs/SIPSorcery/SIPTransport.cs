// A small replacement for the SIPSorcery package, written from HelixPhone's calls (NuGet does not
// serve the package here): SIP over UDP and TCP, with client transactions and retransmission.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP;

public abstract class SIPChannel
{
    internal SIPTransport? Transport { get; set; }
    protected readonly IPEndPoint BindEndPoint;

    protected SIPChannel(IPEndPoint endPoint) => BindEndPoint = endPoint;

    internal abstract SIPProtocolsEnum Protocol { get; }
    /// <summary>
    /// The address bound to and the real port (port 0 asks the system for one).
    /// </summary>
    internal abstract IPEndPoint ListeningEndPoint { get; }
    internal abstract void Start();
    internal abstract Task SendAsync(IPEndPoint destination, byte[] data);
    internal abstract void Close();
}

public class SIPUDPChannel : SIPChannel
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public SIPUDPChannel(IPEndPoint endPoint) : base(endPoint) { }

    internal override SIPProtocolsEnum Protocol => SIPProtocolsEnum.udp;
    internal override IPEndPoint ListeningEndPoint => (IPEndPoint)_socket.LocalEndPoint!;

    internal override void Start()
    {
        _socket.Bind(BindEndPoint);
        _ = Task.Run(async () =>
        {
            var buffer = new byte[65535];
            while (true)
            {
                try
                {
                    var result = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                    Transport?.OnMessage(this, (IPEndPoint)result.RemoteEndPoint, buffer, result.ReceivedBytes);
                }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) when (_socket.SafeHandle.IsClosed) { return; }
                catch (SocketException) { } // An ICMP port unreachable from an earlier send.
            }
        });
    }

    internal override Task SendAsync(IPEndPoint destination, byte[] data)
    {
        _socket.SendTo(data, destination);
        return Task.CompletedTask;
    }

    internal override void Close() => _socket.Close();
}

/// <summary>
/// Keeps one connection a remote end point, whichever side opened it, and reads messages from it
/// by their Content-Length.
/// </summary>
public class SIPTCPChannel : SIPChannel
{
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<string, TcpClient> _connections = new();

    public SIPTCPChannel(IPEndPoint endPoint) : base(endPoint) => _listener = new TcpListener(endPoint);

    internal override SIPProtocolsEnum Protocol => SIPProtocolsEnum.tcp;
    internal override IPEndPoint ListeningEndPoint => (IPEndPoint)_listener.LocalEndpoint;

    internal override void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                Track(client);
            }
        });
    }

    private void Track(TcpClient client)
    {
        var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
        _connections[remote.ToString()] = client;
        _ = Task.Run(() => ReadLoop(client, remote));
    }

    private async Task ReadLoop(TcpClient client, IPEndPoint remote)
    {
        var stream = client.GetStream();
        var pending = new List<byte>();
        var buffer = new byte[8192];
        try
        {
            while (true)
            {
                int n = await stream.ReadAsync(buffer);
                if (n == 0) break;
                pending.AddRange(buffer.Take(n));
                while (TakeMessage(pending) is { } message)
                    Transport?.OnMessage(this, remote, message, message.Length);
            }
        }
        catch (Exception) { }
        _connections.TryRemove(remote.ToString(), out _);
        client.Dispose();
    }

    /// <summary>
    /// Removes and returns the first whole message, or null while it is still arriving. Blank
    /// keep-alive lines before a message are dropped.
    /// </summary>
    private static byte[]? TakeMessage(List<byte> pending)
    {
        while (pending.Count > 0 && (pending[0] == '\r' || pending[0] == '\n')) pending.RemoveAt(0);
        var text = Encoding.UTF8.GetString(pending.ToArray());
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        int headerBytes = Encoding.UTF8.GetByteCount(text[..(end + 4)]);
        int contentLength = 0;
        foreach (var line in text[..end].Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var name = line[..colon].Trim();
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name == "l")
                contentLength = int.Parse(line[(colon + 1)..].Trim());
        }
        if (pending.Count < headerBytes + contentLength) return null;
        var message = pending.Take(headerBytes + contentLength).ToArray();
        pending.RemoveRange(0, message.Length);
        return message;
    }

    internal override async Task SendAsync(IPEndPoint destination, byte[] data)
    {
        if (!_connections.TryGetValue(destination.ToString(), out var client))
        {
            client = new TcpClient(AddressFamily.InterNetwork);
            await client.ConnectAsync(destination);
            Track(client);
        }
        lock (client) client.GetStream().Write(data);
    }

    internal override void Close()
    {
        _listener.Stop();
        foreach (var c in _connections.Values) c.Dispose();
    }
}

public class SIPTransport
{
    /// <summary>
    /// RFC 3261's T1 and T2 and the 64 * T1 after which a transaction gives up.
    /// </summary>
    internal static readonly TimeSpan T1 = TimeSpan.FromMilliseconds(500);
    internal static readonly TimeSpan T2 = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan TransactionTimeout = TimeSpan.FromSeconds(32);

    /// <summary>
    /// The next resend interval: doubled, and no longer than T2 unless uncapped (an INVITE).
    /// </summary>
    internal static TimeSpan NextInterval(TimeSpan interval, bool capped = true) =>
        capped && interval * 2 > T2 ? T2 : interval * 2;

    private readonly List<SIPChannel> _channels = new();
    private readonly ConcurrentDictionary<string, ClientTransaction> _clientTransactions = new();
    private readonly ConcurrentDictionary<string, ServerTransaction> _serverTransactions = new();
    private readonly ConcurrentDictionary<string, Action<SIPRequest>> _dialogs = new();

    /// <summary>
    /// A request that no transaction or call of this transport owns.
    /// </summary>
    public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseInTraceEvent;
    public event Action<object, SIPRequest, int>? SIPRequestRetransmitTraceEvent;

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Transport = this;
        channel.Start();
        _channels.Add(channel);
    }

    public void Shutdown()
    {
        foreach (var channel in _channels) channel.Close();
    }

    internal static string NewTag() => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
    internal static string NewBranch() => "z9hG4bK" + NewTag() + NewTag();

    /// <summary>
    /// The channel for a protocol, or the one there is when no channel has that protocol.
    /// </summary>
    internal SIPChannel ChannelFor(SIPProtocolsEnum protocol) =>
        _channels.FirstOrDefault(c => c.Protocol == protocol) ?? _channels[0];

    internal static async Task<IPEndPoint> ResolveAsync(SIPURI uri)
    {
        if (!IPAddress.TryParse(uri.Host, out var address))
        {
            var addresses = await Dns.GetHostAddressesAsync(uri.Host);
            address = addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        return new IPEndPoint(address, uri.Port ?? 5060);
    }

    /// <summary>
    /// This machine's address on the route towards a remote address; connecting a UDP socket sends
    /// nothing.
    /// </summary>
    internal static IPAddress LocalAddressFor(IPAddress remote)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(remote, 9);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    /// <summary>
    /// A Contact for this user on the channel that reaches the given remote end point.
    /// </summary>
    internal SIPNameAddr ContactFor(string user, IPEndPoint remote, SIPProtocolsEnum protocol)
    {
        var channel = ChannelFor(protocol);
        var uri = new SIPURI
        {
            User = user,
            Host = LocalAddressFor(remote.Address).ToString(),
            Port = channel.ListeningEndPoint.Port,
            Parameters = channel.Protocol == SIPProtocolsEnum.tcp ? "transport=tcp" : string.Empty,
        };
        return new SIPNameAddr { URI = uri };
    }

    /// <summary>
    /// In-dialog requests with this Call-ID go to the handler instead of the transport's event.
    /// </summary>
    internal void AddDialog(string callId, Action<SIPRequest> handler) => _dialogs[callId] = handler;
    internal void RemoveDialog(string callId) => _dialogs.TryRemove(callId, out _);

    /// <summary>
    /// Sends a request to the host and port of its URI (or the given end point) over the URI's
    /// transport. The top Via is added with a new branch unless the caller set one. Returns the
    /// final response, or null when none came in time; provisional responses go to the callback.
    /// An ACK has no transaction and returns null at once. A 2xx to INVITE that comes again after
    /// the first goes to onRetransmitted2xx, for the caller to acknowledge again.
    /// </summary>
    internal async Task<SIPResponse?> SendRequestAsync(SIPRequest request, Action<SIPResponse>? onProvisional = null,
        IPEndPoint? destination = null, Action<SIPResponse>? onRetransmitted2xx = null)
    {
        destination ??= await ResolveAsync(request.URI);
        var channel = ChannelFor(request.URI.Protocol);
        if (request.Header.Vias.Count == 0)
        {
            var local = LocalAddressFor(destination.Address);
            request.Header.Vias.Add(
                $"SIP/2.0/{channel.Protocol.ToString().ToUpperInvariant()} {local}:{channel.ListeningEndPoint.Port};rport;branch={NewBranch()}");
        }
        request.Channel = channel;
        request.RemoteEndPoint = destination;

        var bytes = request.ToBytes();
        if (request.Method == SIPMethodsEnum.ACK)
        {
            await Send(channel, destination, bytes, request);
            return null;
        }

        var tx = new ClientTransaction(request, onProvisional, onRetransmitted2xx);
        var key = TransactionKey(request.Header.Branch, request.Header.CSeqMethod);
        _clientTransactions[key] = tx;
        try
        {
            await Send(channel, destination, bytes, request);
            if (channel.Protocol == SIPProtocolsEnum.udp) _ = Retransmit(tx, channel, destination, bytes);

            // An INVITE that has had a provisional response waits for its final one as long as it
            // takes; its caller bounds that.
            while (true)
            {
                var done = await Task.WhenAny(tx.Final.Task, Task.Delay(TransactionTimeout));
                if (done == tx.Final.Task) return tx.Final.Task.Result;
                if (!(request.Method == SIPMethodsEnum.INVITE && tx.Answered)) return null;
            }
        }
        finally
        {
            // Kept a while longer, so that retransmitted final responses are still matched.
            _ = Task.Delay(TransactionTimeout).ContinueWith(_ => _clientTransactions.TryRemove(key, out var _));
        }
    }

    private async Task Retransmit(ClientTransaction tx, SIPChannel channel, IPEndPoint destination, byte[] bytes)
    {
        var interval = T1;
        var started = DateTime.UtcNow;
        for (int count = 1; ; count++)
        {
            await Task.Delay(interval);
            if (tx.Answered || DateTime.UtcNow - started >= TransactionTimeout) return;
            SIPRequestRetransmitTraceEvent?.Invoke(tx, tx.Request, count);
            await channel.SendAsync(destination, bytes);
            interval = NextInterval(interval, tx.Request.Method != SIPMethodsEnum.INVITE);
        }
    }

    private async Task Send(SIPChannel channel, IPEndPoint destination, byte[] bytes, SIPRequest request)
    {
        await channel.SendAsync(destination, bytes);
        SIPRequestOutTraceEvent?.Invoke(new SIPEndPoint(channel.Protocol, channel.ListeningEndPoint),
            new SIPEndPoint(channel.Protocol, destination), request);
    }

    /// <summary>
    /// Sends to where the request came from, over the channel (and connection) it came in on.
    /// </summary>
    public async Task SendResponseAsync(SIPResponse response)
    {
        var bytes = response.ToBytes();
        if (_serverTransactions.TryGetValue(TransactionKey(response.Header.Branch, response.Header.CSeqMethod), out var tx))
            tx.LastResponse = bytes;
        await response.Channel!.SendAsync(response.RemoteEndPoint!, bytes);
    }

    private static string TransactionKey(string branch, SIPMethodsEnum method) =>
        branch + "|" + (method == SIPMethodsEnum.ACK ? SIPMethodsEnum.INVITE : method);

    internal void OnMessage(SIPChannel channel, IPEndPoint remote, byte[] data, int length)
    {
        try
        {
            var message = SIPMessage.Parse(data, length);
            if (message == null) return;
            message.Channel = channel;
            message.RemoteEndPoint = remote;
            if (message is SIPResponse response) OnResponse(channel, remote, response);
            else OnRequest(channel, remote, (SIPRequest)message);
        }
        catch (Exception) { } // A message that does not parse is dropped.
    }

    private void OnResponse(SIPChannel channel, IPEndPoint remote, SIPResponse response)
    {
        SIPResponseInTraceEvent?.Invoke(new SIPEndPoint(channel.Protocol, channel.ListeningEndPoint),
            new SIPEndPoint(channel.Protocol, remote), response);
        if (!_clientTransactions.TryGetValue(TransactionKey(response.Header.Branch, response.Header.CSeqMethod), out var tx))
            return;

        tx.Answered = true;
        if (response.StatusCode < 200)
        {
            if (!tx.Final.Task.IsCompleted) tx.OnProvisional?.Invoke(response);
            return;
        }

        // A final response to INVITE other than 2xx is acknowledged here (RFC 3261 17.1.1.3),
        // again for each retransmission of it; a 2xx is for the caller to acknowledge.
        if (tx.Request.Method == SIPMethodsEnum.INVITE && response.StatusCode >= 300)
        {
            var ack = new SIPRequest { Method = SIPMethodsEnum.ACK, URI = tx.Request.URI, Header = new SIPHeader
            {
                From = tx.Request.Header.From, To = response.Header.To, CallId = response.Header.CallId,
                CSeq = tx.Request.Header.CSeq, CSeqMethod = SIPMethodsEnum.ACK,
            } };
            ack.Header.Vias.Add(tx.Request.Header.Vias[0]);
            _ = channel.SendAsync(remote, ack.ToBytes());
        }
        if (!tx.Final.TrySetResult(response) && response.StatusCode < 300)
            tx.Late2xx?.Invoke(response);
    }

    private void OnRequest(SIPChannel channel, IPEndPoint remote, SIPRequest request)
    {
        var key = TransactionKey(request.Header.Branch, request.Method);
        if (request.Method == SIPMethodsEnum.ACK)
        {
            // The ACK of a failure response belongs to the INVITE's transaction; the ACK of a
            // 2xx is a request of its own within the dialog.
            if (_serverTransactions.TryGetValue(key, out var inviteTx) && inviteTx.Final >= 300) return;
        }
        else
        {
            var tx = new ServerTransaction();
            var existing = _serverTransactions.GetOrAdd(key, tx);
            if (existing != tx)
            {
                // A retransmission: the last response is sent again.
                if (existing.LastResponse != null) _ = channel.SendAsync(remote, existing.LastResponse);
                return;
            }
            _ = Task.Delay(TransactionTimeout * 2).ContinueWith(_ => _serverTransactions.TryRemove(key, out var _));
        }

        bool inDialog = request.Method != SIPMethodsEnum.INVITE || request.Header.To.Tag != null;
        if (inDialog && _dialogs.TryGetValue(request.Header.CallId, out var handler))
        {
            handler(request);
            return;
        }
        if (request.Method is SIPMethodsEnum.ACK) return;
        if (request.Method is SIPMethodsEnum.CANCEL or SIPMethodsEnum.BYE)
        {
            _ = SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
            return;
        }
        SIPTransportRequestReceived?.Invoke(new SIPEndPoint(channel.Protocol, channel.ListeningEndPoint),
            new SIPEndPoint(channel.Protocol, remote), request);
    }

    private class ClientTransaction
    {
        public ClientTransaction(SIPRequest request, Action<SIPResponse>? onProvisional, Action<SIPResponse>? late2xx)
        {
            Request = request;
            OnProvisional = onProvisional;
            Late2xx = late2xx;
        }

        public SIPRequest Request { get; }
        public Action<SIPResponse>? OnProvisional { get; }
        public Action<SIPResponse>? Late2xx { get; }
        public TaskCompletionSource<SIPResponse> Final { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool Answered;
    }

    private class ServerTransaction
    {
        private byte[]? _lastResponse;
        public int Final { get; private set; }

        public byte[]? LastResponse
        {
            get => _lastResponse;
            set
            {
                _lastResponse = value;
                Final = int.Parse(Encoding.UTF8.GetString(value!, 8, 3));
            }
        }
    }
}
