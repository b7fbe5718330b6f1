// A small replacement for the SIPSorcery package, written from HelixPhone's calls (NuGet does not
// serve the package here): one call, placed or answered, with its dialog, DTMF and transfers.
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// What a call is placed with. Route set, custom headers, auth username and content are not
    /// used by this replacement; mangleIPAddress, when given, is the SDP's connection address.
    /// </summary>
    public class SIPCallDescriptor
    {
        public string Username { get; }
        public string Password { get; }
        public string Uri { get; }
        public string From { get; }
        public string To { get; }
        public IPAddress? MangleIPAddress { get; }

        public SIPCallDescriptor(string username, string password, string uri, string from, string to,
            string? routeSet, List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection,
            string? contentType, string? content, IPAddress? mangleIPAddress)
        {
            Username = username;
            Password = password;
            Uri = uri;
            From = from;
            To = to;
            MangleIPAddress = mangleIPAddress;
        }
    }

    /// <summary>
    /// A call's dialog as seen from this side.
    /// </summary>
    public class SIPDialogue
    {
        public string CallId { get; init; } = string.Empty;
        public string LocalTag { get; init; } = string.Empty;
        public string RemoteTag { get; init; } = string.Empty;
        public SIPNameAddr LocalUserField { get; init; } = new();
        public SIPNameAddr RemoteUserField { get; init; } = new();
        /// <summary>
        /// Where requests within the dialog go: the far end's Contact.
        /// </summary>
        public SIPURI RemoteTarget { get; init; } = new();
        internal int CSeq;
    }
}

namespace SIPSorcery.SIP.App
{
    /// <summary>
    /// An incoming call that is ringing until it is answered or rejected.
    /// </summary>
    public class SIPServerUserAgent
    {
        private readonly SIPTransport _transport;
        internal SIPRequest Invite { get; }
        internal string LocalTag { get; } = SIPTransport.NewTag();
        internal bool IsFinished { get; set; }

        /// <summary>
        /// The caller gave up (CANCEL) while it rang; the INVITE has had its 487.
        /// </summary>
        public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled;

        internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
        {
            _transport = transport;
            Invite = invite;
        }

        internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reason = null)
        {
            var resp = SIPResponse.GetResponse(Invite, status, reason);
            resp.Header.To.Tag = LocalTag;
            return resp;
        }

        public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase)
        {
            IsFinished = true;
            _transport.RemoveDialog(Invite.Header.CallId);
            _ = _transport.SendResponseAsync(Response(failureStatus, reasonPhrase));
        }

        internal void Cancel(SIPRequest cancel)
        {
            IsFinished = true;
            _transport.RemoveDialog(Invite.Header.CallId);
            _ = _transport.SendResponseAsync(SIPResponse.GetResponse(cancel, SIPResponseStatusCodesEnum.Ok, null));
            _ = _transport.SendResponseAsync(Response(SIPResponseStatusCodesEnum.RequestTerminated));
            CallCancelled?.Invoke(this, cancel);
        }
    }

    /// <summary>
    /// One call, placed with Call or taken with AcceptCall and Answer.
    /// </summary>
    public class SIPUserAgent
    {
        private readonly SIPTransport _transport;
        private VoIPMediaSession? _media;
        private SIPRequest? _pendingInvite;
        private SIPServerUserAgent? _uas;
        private TaskCompletionSource? _ackReceived;
        private bool _cancelled;

        public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
        public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
        public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
        public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
        public event Action<SIPDialogue?>? OnCallHungup;

        public bool IsCallActive { get; private set; }
        public SIPDialogue? Dialogue { get; private set; }

        /// <param name="outboundProxy">Not used: requests go to their URI's host.</param>
        public SIPUserAgent(SIPTransport? transport, SIPEndPoint? outboundProxy)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        /// <summary>
        /// Places the call and waits for its final response; true once it is answered and the
        /// media has started.
        /// </summary>
        public async Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession)
        {
            _media = mediaSession;
            var uri = SIPURI.ParseSIPURIRelaxed(descriptor.Uri);
            var destination = await SIPTransport.ResolveAsync(uri);
            var from = SIPNameAddr.Parse<SIPFromHeader>(descriptor.From);
            from.Tag = SIPTransport.NewTag();
            var to = SIPNameAddr.Parse<SIPToHeader>(descriptor.To);
            var callId = Guid.NewGuid().ToString();
            var offer = mediaSession.CreateOffer(descriptor.MangleIPAddress ?? SIPTransport.LocalAddressFor(destination.Address));
            _transport.AddDialog(callId, OnInDialogRequest);

            KeyValuePair<string, string>? auth = null;
            // Cancel stops a challenged INVITE from being sent again.
            for (int cseq = 1; !_cancelled; cseq++)
            {
                var invite = new SIPRequest { Method = SIPMethodsEnum.INVITE, URI = uri, Body = offer };
                invite.Header.From = from;
                invite.Header.To = to;
                invite.Header.CallId = callId;
                invite.Header.CSeq = cseq;
                invite.Header.CSeqMethod = SIPMethodsEnum.INVITE;
                invite.Header.Contact = _transport.ContactFor(from.URI.User, destination, uri.Protocol);
                invite.Header.ContentType = "application/sdp";
                if (auth != null) invite.Header.Add(auth.Value.Key, auth.Value.Value);
                _pendingInvite = invite;

                SIPRequest? ack = null;
                var resp = await _transport.SendRequestAsync(invite, r =>
                {
                    if (r.StatusCode == 100) ClientCallTrying?.Invoke(this, r);
                    else if (r.StatusCode is 180 or 183) ClientCallRinging?.Invoke(this, r);
                }, destination, late => { if (ack != null) _ = _transport.SendRequestAsync(ack); });
                _pendingInvite = null;

                if (resp == null)
                {
                    _transport.RemoveDialog(callId);
                    ClientCallFailed?.Invoke(this, "Timeout, no response from server", null);
                    return false;
                }
                if (resp.StatusCode is 401 or 407 && auth == null &&
                    (auth = SIPDigest.Answer(resp, invite, descriptor.Username, descriptor.Password)) != null)
                    continue;
                if (resp.StatusCode >= 300)
                {
                    _transport.RemoveDialog(callId);
                    ClientCallFailed?.Invoke(this, $"{resp.StatusCode} {resp.ReasonPhrase}", resp);
                    return false;
                }

                Dialogue = new SIPDialogue
                {
                    CallId = callId, LocalTag = from.Tag!, RemoteTag = resp.Header.To.Tag ?? string.Empty,
                    LocalUserField = from, RemoteUserField = resp.Header.To,
                    RemoteTarget = resp.Header.Contact?.URI ?? uri, CSeq = cseq,
                };
                ack = InDialogRequest(SIPMethodsEnum.ACK);
                ack.Header.CSeq = cseq;
                await _transport.SendRequestAsync(ack);

                if (_cancelled || !mediaSession.SetRemoteDescription(resp.Body))
                {
                    // An answer that crossed the CANCEL, or one this side cannot use: the call is
                    // ended at once.
                    IsCallActive = true;
                    Hangup();
                    ClientCallFailed?.Invoke(this, _cancelled ? "Cancelled" : "No common audio format in the answer", resp);
                    return false;
                }
                IsCallActive = true;
                mediaSession.Start();
                ClientCallAnswered?.Invoke(this, resp);
                return true;
            }
            _transport.RemoveDialog(callId);
            ClientCallFailed?.Invoke(this, "Cancelled", null);
            return false;
        }

        /// <summary>
        /// Cancels the INVITE while it has no final response; a call answered after this is ended at
        /// once.
        /// </summary>
        public void Cancel()
        {
            _cancelled = true;
            var invite = _pendingInvite;
            if (invite == null) return;
            var cancel = new SIPRequest { Method = SIPMethodsEnum.CANCEL, URI = invite.URI };
            cancel.Header.Vias.Add(invite.Header.Vias[0]);
            cancel.Header.From = invite.Header.From;
            cancel.Header.To = invite.Header.To;
            cancel.Header.CallId = invite.Header.CallId;
            cancel.Header.CSeq = invite.Header.CSeq;
            cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
            _ = _transport.SendRequestAsync(cancel, null, invite.RemoteEndPoint);
        }

        /// <summary>
        /// Takes an incoming INVITE and tells the caller it is ringing.
        /// </summary>
        public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
        {
            _uas = new SIPServerUserAgent(_transport, inviteRequest);
            _transport.AddDialog(inviteRequest.Header.CallId, OnInDialogRequest);
            _ = _transport.SendResponseAsync(_uas.Response(SIPResponseStatusCodesEnum.Ringing));
            return _uas;
        }

        /// <summary>
        /// Answers with the first audio format both sides have; the 200 OK goes again over UDP
        /// until the ACK comes.
        /// </summary>
        public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession)
        {
            if (uas.IsFinished) return false;
            var invite = uas.Invite;
            if (!mediaSession.SetRemoteDescription(invite.Body))
            {
                uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
                return false;
            }
            _media = mediaSession;
            uas.IsFinished = true;
            var ok = uas.Response(SIPResponseStatusCodesEnum.Ok);
            Dialogue = new SIPDialogue
            {
                CallId = invite.Header.CallId, LocalTag = uas.LocalTag, RemoteTag = invite.Header.From.Tag ?? string.Empty,
                LocalUserField = ok.Header.To, RemoteUserField = invite.Header.From,
                RemoteTarget = invite.Header.Contact?.URI ?? invite.Header.From.URI,
            };
            IsCallActive = true;
            await SendAnswer(invite, ok, invite.URI.User);
            mediaSession.Start();
            return true;
        }

        /// <summary>
        /// Sends the 200 OK to an INVITE with this side's SDP answer, again over UDP until the ACK
        /// comes.
        /// </summary>
        private Task SendAnswer(SIPRequest invite, SIPResponse ok, string contactUser)
        {
            ok.Header.Contact = _transport.ContactFor(contactUser, invite.RemoteEndPoint!, invite.Channel!.Protocol);
            ok.Header.ContentType = "application/sdp";
            ok.Body = _media!.CreateAnswer(SIPTransport.LocalAddressFor(invite.RemoteEndPoint!.Address));
            _ackReceived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var sent = _transport.SendResponseAsync(ok);
            if (invite.Channel.Protocol == SIPProtocolsEnum.udp) _ = ResendUntilAck(ok, _ackReceived.Task);
            return sent;
        }

        private async Task ResendUntilAck(SIPResponse ok, Task ackReceived)
        {
            var interval = SIPTransport.T1;
            var started = DateTime.UtcNow;
            while (DateTime.UtcNow - started < SIPTransport.TransactionTimeout)
            {
                if (await Task.WhenAny(ackReceived, Task.Delay(interval)) == ackReceived || !IsCallActive) return;
                await _transport.SendResponseAsync(ok);
                interval = SIPTransport.NextInterval(interval);
            }
        }

        public void Hangup()
        {
            if (!IsCallActive || Dialogue == null) return;
            IsCallActive = false;
            _transport.RemoveDialog(Dialogue.CallId);
            _ = SendInDialog(InDialogRequest(SIPMethodsEnum.BYE));
        }

        /// <summary>
        /// A DTMF key as RFC 4733 telephone-events on the call's media (10 is *, 11 is #).
        /// </summary>
        public Task SendDtmf(byte key) => _media?.SendDtmf(key) ?? Task.CompletedTask;

        /// <summary>
        /// REFER to the given URI; true when a 2xx comes within the timeout.
        /// </summary>
        public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct) =>
            Refer($"<{destination}>", timeout, ct);

        /// <summary>
        /// REFER to the party of the consult call, asking it to replace that call (RFC 3891): the
        /// tags are named as the consulted party sees them.
        /// </summary>
        public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct)
        {
            var replaces = Uri.EscapeDataString($"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}");
            return Refer($"<{transferee.RemoteUserField.URI}?Replaces={replaces}>", timeout, ct);
        }

        private async Task<bool> Refer(string referTo, TimeSpan timeout, CancellationToken ct)
        {
            if (!IsCallActive || Dialogue == null) return false;
            var refer = InDialogRequest(SIPMethodsEnum.REFER);
            refer.Header.Add("Refer-To", referTo);
            refer.Header.Add("Referred-By", $"<{Dialogue.LocalUserField.URI}>");
            var send = SendInDialog(refer);
            var done = await Task.WhenAny(send, Task.Delay(timeout, ct));
            return done == send && send.Result is { StatusCode: >= 200 and < 300 };
        }

        private SIPRequest InDialogRequest(SIPMethodsEnum method)
        {
            var d = Dialogue!;
            var request = new SIPRequest { Method = method, URI = d.RemoteTarget };
            request.Header.From = SIPNameAddr.Parse<SIPFromHeader>(d.LocalUserField.ToString());
            request.Header.From.Tag = d.LocalTag;
            request.Header.To = SIPNameAddr.Parse<SIPToHeader>(d.RemoteUserField.ToString());
            request.Header.To.Tag = d.RemoteTag;
            request.Header.CallId = d.CallId;
            request.Header.CSeq = method == SIPMethodsEnum.ACK ? d.CSeq : Interlocked.Increment(ref d.CSeq);
            request.Header.CSeqMethod = method;
            return request;
        }

        private async Task<SIPResponse?> SendInDialog(SIPRequest request)
        {
            try
            {
                var destination = await SIPTransport.ResolveAsync(request.URI);
                request.Header.Contact = _transport.ContactFor(Dialogue!.LocalUserField.URI.User, destination, request.URI.Protocol);
                return await _transport.SendRequestAsync(request, null, destination);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Requests within this call's dialog: the far end hangs up (BYE), gives up ringing
        /// (CANCEL), acknowledges the answer (ACK), holds or resumes the call (INVITE) or reports a
        /// transfer's progress (NOTIFY).
        /// </summary>
        private void OnInDialogRequest(SIPRequest request)
        {
            switch (request.Method)
            {
                case SIPMethodsEnum.INVITE when IsCallActive && _media != null:
                    if (!_media.SetRemoteDescription(request.Body))
                    {
                        _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, null));
                        return;
                    }
                    _ = SendAnswer(request, SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null), Dialogue!.LocalUserField.URI.User);
                    return;
                case SIPMethodsEnum.ACK:
                    _ackReceived?.TrySetResult();
                    return;
                case SIPMethodsEnum.CANCEL when _uas is { IsFinished: false }:
                    _uas.Cancel(request);
                    return;
                case SIPMethodsEnum.BYE:
                    _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                    if (!IsCallActive) return;
                    IsCallActive = false;
                    _transport.RemoveDialog(request.Header.CallId);
                    OnCallHungup?.Invoke(Dialogue);
                    return;
                case SIPMethodsEnum.NOTIFY:
                    _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                    return;
                default:
                    _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotImplemented, null));
                    return;
            }
        }
    }
}
