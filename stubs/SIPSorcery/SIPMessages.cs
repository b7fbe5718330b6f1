// A small replacement for the SIPSorcery package, written from HelixPhone's calls (NuGet does not
// serve the package here): SIP messages in their RFC 3261 text form, read and written.
using System.Net;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, INVITE, ACK, BYE, CANCEL, OPTIONS, REGISTER, REFER, NOTIFY }

public enum SIPProtocolsEnum { udp, tcp }

public enum SIPCallDirection { In, Out }

/// <summary>
/// Only the status codes used here are defined, while SIPSorcery's enum covers the full range of
/// SIP status codes.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100,
    Ringing = 180,
    Ok = 200,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    NotImplemented = 501,
}

public class SIPEndPoint
{
    public SIPProtocolsEnum Protocol { get; }
    public IPEndPoint EndPoint { get; }

    public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint)
    {
        Protocol = protocol;
        EndPoint = endPoint;
    }

    public override string ToString() => $"{Protocol}:{EndPoint}";
}

/// <summary>
/// sip:user@host:port;params?headers. Parameters and headers are kept as their text.
/// </summary>
public class SIPURI
{
    public string User { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int? Port { get; set; }
    public string Parameters { get; set; } = string.Empty;
    public string Headers { get; set; } = string.Empty;

    /// <summary>
    /// The transport parameter; UDP when there is none.
    /// </summary>
    public SIPProtocolsEnum Protocol =>
        Parameters.Contains("transport=tcp", StringComparison.OrdinalIgnoreCase) ? SIPProtocolsEnum.tcp : SIPProtocolsEnum.udp;

    /// <summary>
    /// Takes a full URI, or a bare "user@host:port" or "host:port" without the scheme.
    /// </summary>
    public static SIPURI ParseSIPURIRelaxed(string text)
    {
        var s = text.Trim();
        if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        var uri = new SIPURI();
        int q = s.IndexOf('?');
        if (q >= 0) { uri.Headers = s[(q + 1)..]; s = s[..q]; }
        int semi = s.IndexOf(';');
        if (semi >= 0) { uri.Parameters = s[(semi + 1)..]; s = s[..semi]; }
        int at = s.LastIndexOf('@');
        if (at >= 0) { uri.User = s[..at]; s = s[(at + 1)..]; }
        int colon = s.LastIndexOf(':');
        if (colon > 0 && int.TryParse(s[(colon + 1)..], out var port)) { uri.Port = port; s = s[..colon]; }
        uri.Host = s;
        return uri;
    }

    public override string ToString()
    {
        var sb = new StringBuilder("sip:");
        if (User.Length > 0) sb.Append(User).Append('@');
        sb.Append(Host);
        if (Port != null) sb.Append(':').Append(Port);
        if (Parameters.Length > 0) sb.Append(';').Append(Parameters);
        if (Headers.Length > 0) sb.Append('?').Append(Headers);
        return sb.ToString();
    }
}

/// <summary>
/// A From, To or Contact value: "Name" &lt;uri&gt;;param=value.
/// </summary>
public class SIPNameAddr
{
    public string Name { get; set; } = string.Empty;
    public SIPURI URI { get; set; } = new();
    public Dictionary<string, string> Params { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? Tag
    {
        get => Params.TryGetValue("tag", out var t) ? t : null;
        set { if (value == null) Params.Remove("tag"); else Params["tag"] = value; }
    }

    public static T Parse<T>(string text) where T : SIPNameAddr, new()
    {
        var s = text.Trim();
        var na = new T();
        string uriPart, paramPart;
        int lt = s.IndexOf('<');
        if (lt >= 0)
        {
            na.Name = s[..lt].Trim().Trim('"');
            int gt = s.IndexOf('>', lt);
            uriPart = s[(lt + 1)..gt];
            paramPart = s[(gt + 1)..];
        }
        else
        {
            // Without angle brackets, parameters after the URI belong to the header.
            int semi = s.IndexOf(';');
            uriPart = semi < 0 ? s : s[..semi];
            paramPart = semi < 0 ? string.Empty : s[semi..];
        }
        na.URI = SIPURI.ParseSIPURIRelaxed(uriPart);
        foreach (var p in paramPart.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = p.IndexOf('=');
            na.Params[eq < 0 ? p : p[..eq]] = eq < 0 ? string.Empty : p[(eq + 1)..];
        }
        return na;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        if (Name.Length > 0) sb.Append('"').Append(Name).Append("\" ");
        sb.Append('<').Append(URI).Append('>');
        foreach (var p in Params) sb.Append(';').Append(p.Key).Append(p.Value.Length > 0 ? "=" + p.Value : string.Empty);
        return sb.ToString();
    }
}

public class SIPFromHeader : SIPNameAddr
{
    public string FromName => Name;
    public SIPURI FromURI => URI;
}

public class SIPToHeader : SIPNameAddr
{
    public string? ToTag => Tag;
}

public class SIPHeader
{
    /// <summary>
    /// Via values are kept as raw strings, top first, while SIPSorcery holds a SIPViaSet of parsed
    /// Via headers; Branch below reads the branch from the first string.
    /// </summary>
    public List<string> Vias { get; } = new();
    public SIPFromHeader From { get; set; } = new();
    public SIPToHeader To { get; set; } = new();
    public string CallId { get; set; } = string.Empty;
    public int CSeq { get; set; }
    public SIPMethodsEnum CSeqMethod { get; set; }
    public SIPNameAddr? Contact { get; set; }
    public int MaxForwards { get; set; } = 70;
    public int? Expires { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// Every other header, in order, as name and text (authentication, Refer-To, Event...).
    /// </summary>
    public List<KeyValuePair<string, string>> Other { get; } = new();

    public string? Get(string name) =>
        Other.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    public void Add(string name, string value) => Other.Add(new(name, value));

    /// <summary>
    /// The branch parameter of the top Via, which names the transaction.
    /// </summary>
    public string Branch
    {
        get
        {
            var via = Vias.FirstOrDefault() ?? string.Empty;
            int i = via.IndexOf("branch=", StringComparison.OrdinalIgnoreCase);
            return i < 0 ? string.Empty : via[(i + 7)..].Split(';', ',')[0].Trim();
        }
    }

    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact",
        ["l"] = "Content-Length", ["c"] = "Content-Type", ["r"] = "Refer-To", ["b"] = "Referred-By", ["o"] = "Event",
    };

    internal void Parse(string name, string value)
    {
        if (CompactNames.TryGetValue(name, out var full)) name = full;
        switch (name.ToLowerInvariant())
        {
            case "via": Vias.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
            case "from": From = SIPNameAddr.Parse<SIPFromHeader>(value); break;
            case "to": To = SIPNameAddr.Parse<SIPToHeader>(value); break;
            case "call-id": CallId = value; break;
            case "cseq":
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(parts[0]);
                CSeqMethod = SIPMessage.ParseMethod(parts[1]);
                break;
            // Only one Contact is held here: a comma-separated list keeps its first entry and "*"
            // leaves it null, while SIPSorcery's header keeps a list of contacts.
            case "contact": if (value != "*") Contact = SIPNameAddr.Parse<SIPNameAddr>(value.Split(',')[0]); break;
            case "max-forwards": MaxForwards = int.Parse(value); break;
            case "expires": Expires = int.Parse(value); break;
            case "content-type": ContentType = value; break;
            case "content-length": break; // Worked out again from the body when written.
            default: Add(name, value); break;
        }
    }

    internal void Write(StringBuilder sb, int contentLength)
    {
        foreach (var via in Vias) sb.Append("Via: ").Append(via).Append("\r\n");
        sb.Append("From: ").Append(From).Append("\r\n");
        sb.Append("To: ").Append(To).Append("\r\n");
        sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
        sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
        if (Contact != null) sb.Append("Contact: ").Append(Contact).Append("\r\n");
        sb.Append("Max-Forwards: ").Append(MaxForwards).Append("\r\n");
        if (Expires != null) sb.Append("Expires: ").Append(Expires).Append("\r\n");
        foreach (var h in Other) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
        if (ContentType != null) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
        sb.Append("Content-Length: ").Append(contentLength).Append("\r\n\r\n");
    }
}

public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }

    /// <summary>
    /// Where a received message came from, and the channel it came in on.
    /// </summary>
    internal IPEndPoint? RemoteEndPoint { get; set; }
    internal SIPChannel? Channel { get; set; }

    protected abstract string StartLine { get; }

    public byte[] ToBytes()
    {
        var body = Encoding.UTF8.GetBytes(Body ?? string.Empty);
        var sb = new StringBuilder(StartLine).Append("\r\n");
        Header.Write(sb, body.Length);
        return Encoding.UTF8.GetBytes(sb.ToString()).Concat(body).ToArray();
    }

    /// <summary>
    /// Any method name outside this stub's short enum, such as SUBSCRIBE or MESSAGE, parses as
    /// UNKNOWN here, while SIPSorcery's enum names those methods.
    /// </summary>
    internal static SIPMethodsEnum ParseMethod(string s) =>
        Enum.TryParse<SIPMethodsEnum>(s, false, out var m) ? m : SIPMethodsEnum.UNKNOWN;

    /// <summary>
    /// Reads one whole message; null for anything that is not SIP.
    /// </summary>
    internal static SIPMessage? Parse(byte[] data, int length)
    {
        var text = Encoding.UTF8.GetString(data, 0, length);
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        // Folded header lines (starting with white space) continue the line above.
        var lines = text[..end].Replace("\r\n ", " ").Replace("\r\n\t", " ").Split("\r\n");
        var start = lines[0].Split(' ', 3);
        if (start.Length < 3) return null;

        SIPMessage msg;
        if (start[0].StartsWith("SIP/", StringComparison.Ordinal))
            msg = new SIPResponse { StatusCode = int.Parse(start[1]), ReasonPhrase = start[2] };
        else
            msg = new SIPRequest { Method = ParseMethod(start[0]), URI = SIPURI.ParseSIPURIRelaxed(start[1]) };

        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) msg.Header.Parse(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        // The received Content-Length is ignored and everything after the blank line becomes the
        // body, while SIPSorcery uses Content-Length to frame messages on a stream.
        var body = text[(end + 4)..];
        msg.Body = body.Length > 0 ? body : null;
        return msg;
    }
}

public class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; set; }
    public SIPURI URI { get; set; } = new();

    protected override string StartLine => $"{Method} {URI} SIP/2.0";
}

public class SIPResponse : SIPMessage
{
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = string.Empty;

    protected override string StartLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    /// <summary>
    /// A response that goes back to where the request came from. A final response gets a To tag
    /// when the request had none.
    /// </summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var resp = new SIPResponse
        {
            StatusCode = (int)status,
            ReasonPhrase = reasonPhrase ?? DefaultReason(status),
            RemoteEndPoint = request.RemoteEndPoint,
            Channel = request.Channel,
        };
        resp.Header.Vias.AddRange(request.Header.Vias);
        resp.Header.From = request.Header.From;
        resp.Header.To = SIPNameAddr.Parse<SIPToHeader>(request.Header.To.ToString());
        if (status != SIPResponseStatusCodesEnum.Trying && resp.Header.To.Tag == null)
            resp.Header.To.Tag = SIPTransport.NewTag();
        resp.Header.CallId = request.Header.CallId;
        resp.Header.CSeq = request.Header.CSeq;
        resp.Header.CSeqMethod = request.Header.CSeqMethod;
        return resp;
    }

    private static string DefaultReason(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
        SIPResponseStatusCodesEnum.NotImplemented => "Not Implemented",
        _ => status.ToString(),
    };
}
