/*
 * Two plain data carriers for call events: IncomingCallInfo describes a ringing caller and
 * CallStateInfo describes a call's state change, with every string starting empty rather than
 * null.
 */
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using HelixPhone.Models;

namespace HelixPhone.Services;

public class IncomingCallInfo
{
    public string CallerName { get; set; } = string.Empty;
    public string CallerNumber { get; set; } = string.Empty;
    public string CallId { get; set; } = string.Empty;
}

public class CallStateInfo
{
    public string State { get; set; } = string.Empty;
    public string RemoteParty { get; set; } = string.Empty;
    public string CallId { get; set; } = string.Empty;
}
