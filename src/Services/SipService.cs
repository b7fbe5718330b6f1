/*
 * Drives one SIP account through SIPSorcery. Initialize builds a UDP or TCP transport, and
 * Register starts registration. A call is placed with MakeCallAsync or arrives through
 * HandleIncomingInvite; it can then be answered, rejected, held, muted, sent DTMF or transferred.
 * One call at a time lives in shared fields: _userAgent, _pendingUas while ringing, _mediaSession
 * with _audioEndPoint, and the _current* details. Most ending paths run CleanupCall, which saves
 * history, posts an "available" webhook, stops recording, resets that state and raises CallEnded.
 * _isCleaningUp limits it to one run per call.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HelixPhone.Models;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HelixPhone.Services
{
    public class SipService : IDisposable
    {
        public event EventHandler<string>? RegistrationStateChanged;
        public event EventHandler<IncomingCallInfo>? IncomingCallReceived;
        public event EventHandler<CallStateInfo>? CallStateChanged;
        public event EventHandler? CallEnded;
        public event EventHandler<string>? ErrorOccurred;
        /// <summary>
        /// Starts with an empty handler, so this event is never null unless a subscriber sets it to
        /// null.
        /// </summary>
        public event EventHandler<IncomingCallInfo> IncomingCallCancelled = (_, _) => { };

        private SIPTransport? _sipTransport;
        private SIPRegistrationUserAgent? _regAgent;
        private SIPUserAgent? _userAgent;
        private SIPUserAgent? _transferAgent;
        private VoIPMediaSession? _mediaSession;
        private VoIPMediaSession? _transferMediaSession;
        private SIPServerUserAgent? _pendingUas;
        private CancellationTokenSource? _regCts;

        private readonly SettingsService _settingsService;
        private readonly AudioService _audioService;
        private readonly WebhookService _webhookService;
        private readonly CallRecordingService _recordingService;
        private readonly LogService _log;

        /// <summary>
        /// Details of the current call. Each new call sets them, and CleanupCall resets them. For
        /// an incoming call, _currentDirection stays empty until AnswerCallAsync sets it to
        /// "inbound".
        /// </summary>
        private string _currentCallId = string.Empty;
        private string _currentRemoteNumber = string.Empty;
        private string _currentRemoteName = string.Empty;
        private string _currentDirection = string.Empty;
        private SIPSorceryMedia.Windows.WindowsAudioEndPoint? _audioEndPoint;
        /// <summary>
        /// Null until DiscoverPublicIPAsync succeeds after a registration. A failed lookup keeps
        /// the previous value. MakeCallAsync passes this value to the call descriptor.
        /// </summary>
        private IPAddress? _publicIPAddress;
        private bool _isMuted;
        private bool _isOnHold;
        /// <summary>
        /// Set by the first CleanupCall and cleared when a new call starts. This way a failure
        /// callback, a hangup callback and a direct call to CleanupCall for the same call clean up
        /// only once.
        /// </summary>
        private bool _isCleaningUp;
        /// <summary>
        /// Left at default until a call is answered. Default means a duration of 0, and the history
        /// record then uses the current time as its start.
        /// </summary>
        private DateTime _callStartTime;
        /// <summary>
        /// Used only for the public IP lookup, which is allowed 5 s.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        public bool IsRegistered { get; private set; }
        /// <summary>
        /// Reads the user agent's IsCallActive, so it is false whenever _userAgent is null.
        /// </summary>
        public bool IsInCall => _userAgent?.IsCallActive == true;
        public bool IsMuted => _isMuted;
        public bool IsOnHold => _isOnHold;
        public bool IsInAttendedTransfer => _transferAgent?.IsCallActive == true;

        public SipService(
            SettingsService settingsService,
            AudioService audioService,
            WebhookService webhookService,
            CallRecordingService recordingService,
            LogService log)
        {
            _settingsService = settingsService;
            _audioService = audioService;
            _webhookService = webhookService;
            _recordingService = recordingService;
            _log = log;
        }

        /// <summary>
        /// Does nothing when no server is configured, which leaves _sipTransport null. Register
        /// then tries again and returns as well.
        /// </summary>
        public void Initialize()
        {
            var settings = _settingsService.GetSettings().Sip;

            if (string.IsNullOrWhiteSpace(settings.Server))
                return;

            try
            {
                _sipTransport = new SIPTransport();

                // The comparison ignores case, and any value other than "TCP" selects UDP. Port 0
                // lets the OS pick a free local port.
                if (settings.Transport.Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    _sipTransport.AddSIPChannel(new SIPTCPChannel(new IPEndPoint(IPAddress.Any, 0)));
                else
                    _sipTransport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0)));

                _sipTransport.SIPTransportRequestReceived += OnSipRequestReceived;

                // These three handlers only write debug logs. SDP bodies are logged for INVITE
                // offers sent and for 200 answers to an INVITE.
                _sipTransport.SIPRequestOutTraceEvent += (localEP, remoteEP, req) =>
                {
                    _log.Debug($"SIP >>> {req.Method} to {remoteEP}");
                    if (req.Method == SIPMethodsEnum.INVITE && !string.IsNullOrEmpty(req.Body))
                        _log.Debug("SDP Offer:\n" + req.Body);
                };
                _sipTransport.SIPResponseInTraceEvent += (localEP, remoteEP, resp) =>
                {
                    _log.Debug($"SIP <<< {resp.StatusCode} {resp.ReasonPhrase} from {remoteEP}");
                    if (resp.StatusCode == 200 && resp.Header.CSeqMethod == SIPMethodsEnum.INVITE && !string.IsNullOrEmpty(resp.Body))
                        _log.Debug("SDP Answer:\n" + resp.Body);
                };
                _sipTransport.SIPRequestRetransmitTraceEvent += (tx, req, count) =>
                {
                    _log.Debug($"SIP RETRANSMIT #{count}: {req.Method}");
                };

                _log.Log("SIP transport initialized", "INFO");
            }
            catch (Exception ex)
            {
                _log.Error("Failed to initialize SIP transport: " + ex.Message);
                ErrorOccurred?.Invoke(this, "Transport init failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the transport on first use, then replaces any earlier registration agent.
        /// Calling Register again therefore re-registers with the current settings.
        /// </summary>
        public void Register()
        {
            if (_sipTransport == null)
            {
                Initialize();
                if (_sipTransport == null) return;
            }

            var settings = _settingsService.GetSettings().Sip;

            if (string.IsNullOrWhiteSpace(settings.Server) || string.IsNullOrWhiteSpace(settings.Username))
            {
                RegistrationStateChanged?.Invoke(this, "No credentials configured");
                return;
            }

            try
            {
                // Stopping the previous agent first means only one agent registers at a time. This
                // also posts an "offline" webhook before the new registration.
                Unregister();

                _regCts = new CancellationTokenSource();
                // A RegistrationExpiry of 0 or below falls back to 3600 s.
                int expiry = settings.RegistrationExpiry > 0 ? settings.RegistrationExpiry : 3600;

                _log.Log($"Registering {settings.Username}@{settings.Server}:{settings.Port} (expiry={expiry}s)", "INFO");

                _regAgent = new SIPRegistrationUserAgent(
                    _sipTransport,
                    settings.Username,
                    settings.Password,
                    $"{settings.Server}:{settings.Port}",
                    expiry,
                    60,
                    300,
                    3,
                    true,
                    false);

                // On each success the webhook gets "available" with duration 0. A public IP lookup
                // is also started without waiting for its result.
                _regAgent.RegistrationSuccessful += (uri, resp) =>
                {
                    IsRegistered = true;
                    _log.Log($"Registered as {settings.Username}@{settings.Server}", "INFO");
                    RegistrationStateChanged?.Invoke(this, "Registered");
                    _webhookService.FireStatusChange("available", null, null, null, null, settings.Username, 0);
                    _ = DiscoverPublicIPAsync();
                };

                _regAgent.RegistrationFailed += (uri, resp, err) =>
                {
                    IsRegistered = false;
                    _log.Warn($"Registration failed: {err}");
                    RegistrationStateChanged?.Invoke(this, $"Failed: {err}");
                };

                _regAgent.RegistrationRemoved += (uri, resp) =>
                {
                    IsRegistered = false;
                    _log.Log("Registration removed", "INFO");
                    RegistrationStateChanged?.Invoke(this, "Unregistered");
                };

                _regAgent.Start();
                RegistrationStateChanged?.Invoke(this, "Registering...");
            }
            catch (Exception ex)
            {
                _log.Error("Registration error: " + ex.Message);
                RegistrationStateChanged?.Invoke(this, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Safe to call with no agent. It still clears IsRegistered and posts "offline"
        /// synchronously, so Dispose and Register both wait for that post.
        /// </summary>
        public void Unregister()
        {
            try
            {
                if (_regAgent != null)
                {
                    _regAgent.Stop();
                    _regAgent = null;
                }

                _regCts?.Cancel();
                IsRegistered = false;

                _webhookService.FireStatusChangeSync("offline", _settingsService.GetSettings().Sip.Username);
            }
            catch (Exception ex)
            {
                _log.Error("Unregister error: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes the response body as plain text, trims whitespace and parses it as an IP address.
        /// A network or parse failure is only logged.
        /// </summary>
        private async Task DiscoverPublicIPAsync()
        {
            try
            {
                var ipText = await _httpClient.GetStringAsync("https://api.ipify.org");
                _publicIPAddress = IPAddress.Parse(ipText.Trim());
                _log.Log($"Public IP discovered: {_publicIPAddress}", "INFO");
            }
            catch (Exception ex)
            {
                _log.Warn("Could not discover public IP (NAT may cause audio issues): " + ex.Message);
            }
        }

        private Task OnSipRequestReceived(SIPEndPoint localSipEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
        {
            try
            {
                // An INVITE with no To tag is a new call and goes to the invite handler; one with a
                // tag (a re-INVITE) belongs to its call's user agent. OPTIONS gets 200 OK. Every
                // other request gets no response here.
                if (sipRequest.Header.CSeqMethod == SIPMethodsEnum.INVITE && sipRequest.Header.To.ToTag == null)
                    return HandleIncomingInvite(sipRequest, remoteEndPoint);

                if (sipRequest.Method == SIPMethodsEnum.OPTIONS)
                {
                    var optionsResp = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
                    return _sipTransport!.SendResponseAsync(optionsResp);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Error handling SIP request {sipRequest.Method}: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles a new incoming call: it creates a user agent, accepts the INVITE into
        /// _pendingUas, records the caller details, posts a "ringing" webhook and raises
        /// IncomingCallReceived.
        /// </summary>
        private Task HandleIncomingInvite(SIPRequest sipRequest, SIPEndPoint remoteEndPoint)
        {
            // Only one call at a time. A second INVITE gets 486 Busy Here while a call is active,
            // an earlier one is still ringing or an own call is being placed: each holds _userAgent.
            if (_userAgent != null)
            {
                var busyResp = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BusyHere, null);
                return _sipTransport!.SendResponseAsync(busyResp);
            }

            _log.Log($"Incoming call from {sipRequest.Header.From}", "INFO");

            // Cleared for the new call so its CleanupCall is not skipped because of the previous
            // call.
            _isCleaningUp = false;
            _userAgent = new SIPUserAgent(_sipTransport, null);
            _userAgent.OnCallHungup += (_) =>
            {
                _log.Log("Remote party hung up", "INFO");
                CleanupCall("answered");
            };

            // The server user agent stays in _pendingUas until the call is answered, rejected,
            // hung up, cancelled by the caller or cleaned up.
            _pendingUas = _userAgent.AcceptCall(sipRequest);

            var fromName = sipRequest.Header.From.FromName ?? string.Empty;
            // The number is the user part of the From URI; for example, sip:1001@host gives
            // "1001". Both name and number fall back to empty.
            var fromNumber = sipRequest.Header.From.FromURI?.User ?? string.Empty;
            // The Call-ID comes from the INVITE, with a new GUID as fallback; it ties the webhook,
            // history record and UI events together.
            _currentCallId = sipRequest.Header.CallId ?? Guid.NewGuid().ToString();
            _currentRemoteNumber = fromNumber;
            _currentRemoteName = fromName;

            var info = new IncomingCallInfo
            {
                CallerName = fromName,
                CallerNumber = fromNumber,
                CallId = _currentCallId
            };

            // The caller gave up while it rang: the ringing call is cleared as RejectCallAsync
            // clears it, so the popup closes and the next INVITE rings.
            var uas = _pendingUas;
            uas.CallCancelled += (_, _) =>
            {
                // Ignores a cancel for a call that is no longer pending, such as one already
                // answered or rejected, so it cannot clear a newer call's state.
                if (_pendingUas != uas) return;
                _log.Log("Caller cancelled", "INFO");
                _pendingUas = null;
                _userAgent = null;
                // Unlike CleanupCall, this path saves no history record and raises no CallEnded;
                // listeners learn of the end through IncomingCallCancelled.
                _webhookService.FireStatusChange("available", null, null, null, null, _settingsService.GetSettings().Sip.Username);
                IncomingCallCancelled?.Invoke(this, info);
            };

            _webhookService.FireStatusChange(
                "ringing",
                "inbound",
                fromNumber,
                fromName,
                _currentCallId,
                _settingsService.GetSettings().Sip.Username);

            IncomingCallReceived?.Invoke(this, info);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a media session with the configured input and output device indices and an RTP
        /// port chosen by the OS.
        /// </summary>
        private VoIPMediaSession CreateMediaSession()
        {
            var audioSettings = _settingsService.GetSettings().Audio;

            // A new endpoint is created for every session. _audioEndPoint refers to the most
            // recently created one, except that of an attended transfer's consult call.
            _audioEndPoint = new SIPSorceryMedia.Windows.WindowsAudioEndPoint(
                new AudioEncoder(),
                audioSettings.OutputDeviceIndex,
                audioSettings.InputDeviceIndex,
                false,
                false);

            var session = new VoIPMediaSession(
                new SIPSorceryMedia.Abstractions.MediaEndPoints
                {
                    AudioSource = _audioEndPoint,
                    AudioSink = _audioEndPoint
                },
                bindAddress: null,
                bindPort: 0);

            // Accepts RTP from any source address rather than only from the one in the remote SDP.
            session.AcceptRtpFromAny = true;
            return session;
        }

        /// <summary>
        /// The guard failures raise both ErrorOccurred and CallEnded, so a UI that waits for
        /// CallEnded returns to idle. The method returns true only when the call is answered.
        /// </summary>
        public async Task<bool> MakeCallAsync(string destination)
        {
            if (_sipTransport == null || IsInCall)
            {
                _log.Warn($"Cannot make call: transport={(_sipTransport != null ? "ok" : "null")}, IsInCall={IsInCall}");
                ErrorOccurred?.Invoke(this, "Cannot make call: not ready or already in a call");
                CallEnded?.Invoke(this, EventArgs.Empty);
                return false;
            }

            var settings = _settingsService.GetSettings().Sip;

            if (string.IsNullOrWhiteSpace(settings.Server))
            {
                _log.Warn("Cannot make call: no server configured");
                ErrorOccurred?.Invoke(this, "No SIP server configured");
                CallEnded?.Invoke(this, EventArgs.Empty);
                return false;
            }

            try
            {
                // A fresh GUID identifies the outgoing call in webhooks and history. Mute, hold
                // and the cleanup guard are reset for it.
                _currentCallId = Guid.NewGuid().ToString();
                _currentRemoteNumber = destination;
                _currentRemoteName = string.Empty;
                _currentDirection = "outbound";
                _isMuted = false;
                _isOnHold = false;
                _isCleaningUp = false;

                _userAgent = new SIPUserAgent(_sipTransport, null);

                // A counter captured by the handlers below. The RTP handler increments it with
                // Interlocked, and the 3 s check after answer reads it for a log line.
                int rtpPacketCount = 0;

                _userAgent.ClientCallTrying += (ua, resp) =>
                {
                    _log.Log("Call trying...", "INFO");
                    CallStateChanged?.Invoke(this, new CallStateInfo { State = "Trying", RemoteParty = destination, CallId = _currentCallId });
                };

                _userAgent.ClientCallRinging += (ua, resp) =>
                {
                    _log.Log("Call ringing...", "INFO");
                    CallStateChanged?.Invoke(this, new CallStateInfo { State = "Ringing", RemoteParty = destination, CallId = _currentCallId });
                };

                _userAgent.ClientCallAnswered += (ua, resp) =>
                {
                    _log.Log("Call answered", "INFO");
                    // Duration is measured from the answer, not from dialing.
                    _callStartTime = DateTime.UtcNow;

                    _ = Task.Delay(3000).ContinueWith(_ =>
                    {
                        _log.Log($"RTP status after 3s: {rtpPacketCount} inbound packets received", "INFO");
                    });

                    // For an outgoing call the recording is named destination first, then the own
                    // username.
                    StartRecordingIfEnabled(destination, settings.Username);

                    CallStateChanged?.Invoke(this, new CallStateInfo { State = "Connected", RemoteParty = destination, CallId = _currentCallId });

                    _webhookService.FireStatusChange(
                        "on_call",
                        "outbound",
                        destination,
                        null,
                        _currentCallId,
                        settings.Username);
                };

                _userAgent.ClientCallFailed += (ua, err, resp) =>
                {
                    _log.Warn($"Call failed: {err}");
                    CallStateChanged?.Invoke(this, new CallStateInfo { State = "Failed", RemoteParty = destination, CallId = _currentCallId });
                    ErrorOccurred?.Invoke(this, $"Call failed: {err}");
                    // On a failure response such as 486, cleanup runs here and sets _isCleaningUp,
                    // so the check after the call returns skips a second cleanup.
                    CleanupCall("failed");
                };

                _userAgent.OnCallHungup += (dialog) =>
                {
                    _log.Log("Remote party hung up", "INFO");
                    CleanupCall("answered");
                };

                var audioSettings = _settingsService.GetSettings().Audio;
                _log.Log($"Creating media session (input={audioSettings.InputDeviceIndex}, output={audioSettings.OutputDeviceIndex})", "INFO");
                _mediaSession = CreateMediaSession();
                _log.Log("Media session created successfully", "INFO");

                // Logs only the first packet and the 100th, so a live stream is visible in the log
                // without one line per packet.
                _mediaSession.OnRtpPacketReceived += (ep, mediaType, rtpPkt) =>
                {
                    var count = Interlocked.Increment(ref rtpPacketCount);
                    if (count == 1)
                        _log.Log($"RTP: first inbound packet from {ep} (type={mediaType}, pt={rtpPkt.Header.PayloadType})", "INFO");
                    else if (count == 100)
                        _log.Log($"RTP: 100 inbound packets received — audio stream active", "INFO");
                };

                var transportProtocol = settings.Transport.Equals("TCP", StringComparison.OrdinalIgnoreCase)
                    ? SIPProtocolsEnum.tcp
                    : SIPProtocolsEnum.udp;

                // With destination 1001, port 5060 and UDP, this gives
                // sip:1001@<server>:5060;transport=udp. The server is the configured one.
                var destUri = SIPURI.ParseSIPURIRelaxed($"sip:{destination}@{settings.Server}:{settings.Port};transport={transportProtocol}");
                var fromHeader = $"\"{settings.DisplayName}\" <sip:{settings.Username}@{settings.Server}>";

                _log.Log($"SDP address: {_publicIPAddress?.ToString() ?? "local (no public IP discovered)"}", "INFO");

                // The credentials authenticate the call, and the destination URI is passed as both
                // URI and To. The last argument is the discovered public address, or null if none
                // is known.
                var callDesc = new SIPCallDescriptor(
                    settings.Username,
                    settings.Password,
                    destUri.ToString(),
                    fromHeader,
                    destUri.ToString(),
                    null,
                    null,
                    null,
                    SIPCallDirection.Out,
                    null,
                    null,
                    _publicIPAddress);

                _log.Log($"Calling {destUri} via {transportProtocol}", "INFO");

                _webhookService.FireStatusChange(
                    "ringing",
                    "outbound",
                    destination,
                    null,
                    _currentCallId,
                    settings.Username);

                // Races the call against 60 s. On timeout the attempt is cancelled, cleaned up as
                // "failed" and false is returned.
                var callTask = _userAgent.Call(callDesc, _mediaSession);
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(60));
                var completed = await Task.WhenAny(callTask, timeoutTask);

                if (completed != callTask)
                {
                    _log.Warn("Call timed out after 60 seconds — no response from server");
                    ErrorOccurred?.Invoke(this, "Call timed out — no response from server");
                    try { _userAgent.Cancel(); } catch { }
                    CleanupCall("failed");
                    return false;
                }

                bool result = await callTask;

                // Catches a false result that no callback has cleaned up yet, so the call is still
                // closed and recorded as "failed".
                if (!result && !_isCleaningUp)
                {
                    _log.Warn("Call was not answered or failed");
                    CleanupCall("failed");
                }

                return result;
            }
            catch (Exception ex)
            {
                _log.Error("MakeCall error: " + ex.Message);
                ErrorOccurred?.Invoke(this, $"Call failed: {ex.Message}");
                CleanupCall("failed");
                return false;
            }
        }

        /// <summary>
        /// Needs a ringing call. The media session is created only now, so no audio device is
        /// opened while the call rings.
        /// </summary>
        public async Task AnswerCallAsync()
        {
            if (_pendingUas == null || _sipTransport == null || _userAgent == null)
                return;

            try
            {
                _currentDirection = "inbound";
                // The start time is set before answering, so the duration also counts the time
                // spent completing the answer.
                _callStartTime = DateTime.UtcNow;
                _isMuted = false;
                _isOnHold = false;

                _mediaSession = CreateMediaSession();

                bool result = await _userAgent.Answer(_pendingUas, _mediaSession);

                // Cleared whatever the result, so a late CANCEL for this call fails the guard in
                // the cancel handler.
                _pendingUas = null;

                if (result)
                {
                    _log.Log("Call answered successfully", "INFO");

                    // For an incoming call the recording is named own username first, then the
                    // caller, so the called party always comes first.
                    StartRecordingIfEnabled(_settingsService.GetSettings().Sip.Username, _currentRemoteNumber);

                    CallStateChanged?.Invoke(this, new CallStateInfo
                    {
                        State = "Connected",
                        RemoteParty = _currentRemoteNumber,
                        CallId = _currentCallId
                    });

                    _webhookService.FireStatusChange(
                        "on_call",
                        "inbound",
                        _currentRemoteNumber,
                        _currentRemoteName,
                        _currentCallId,
                        _settingsService.GetSettings().Sip.Username);
                }
                else
                {
                    _log.Warn("Failed to answer call");
                    CleanupCall("failed");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Answer error: " + ex.Message);
                _pendingUas = null;
                CleanupCall("failed");
            }
        }

        /// <summary>
        /// Declines a ringing call with 486 Busy Here. The method posts "available", clears the
        /// call objects and saves a "rejected" history record of 0 s without running CleanupCall.
        /// </summary>
        public async Task RejectCallAsync()
        {
            if (_pendingUas == null || _sipTransport == null)
                return;

            try
            {
                // The caller details are copied because the history record is saved after the call
                // objects are cleared.
                var callerNumber = _currentRemoteNumber;
                var callerName = _currentRemoteName;

                _pendingUas.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                _log.Log("Call rejected", "INFO");

                _webhookService.FireStatusChange(
                    "available",
                    null,
                    null,
                    null,
                    null,
                    _settingsService.GetSettings().Sip.Username);

                _pendingUas = null;
                _userAgent = null;

                SaveCallRecordAsync("inbound", callerNumber, callerName, "rejected", 0);
            }
            catch (Exception ex)
            {
                _log.Error("Reject error: " + ex.Message);
                _pendingUas = null;
                _userAgent = null;
            }
        }

        public void Hangup()
        {
            try
            {
                if (_transferAgent?.IsCallActive == true)
                {
                    _transferAgent.Hangup();
                    _transferMediaSession?.Close(null);
                    _transferAgent = null;
                    _transferMediaSession = null;
                }
                else
                {
                    // A consult call still ringing is cancelled as well.
                    _transferAgent?.Cancel();
                }

                if (_userAgent?.IsCallActive == true)
                {
                    _userAgent.Hangup();
                    _log.Log("Call hung up", "INFO");
                }
                else
                {
                    // A call placed and not answered yet is cancelled, and one still ringing here is
                    // declined as RejectCallAsync declines it, so the far end stops ringing.
                    _userAgent?.Cancel();
                    _pendingUas?.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                }

                // Runs on every path with disposition "answered", including a call that was only
                // cancelled or declined.
                CleanupCall("answered");
            }
            catch (Exception ex)
            {
                _log.Error("Hangup error: " + ex.Message);
                // Cleanup still runs if hanging up threw, so the call state is not left half-open.
                CleanupCall("answered");
            }
        }

        /// <summary>
        /// Does nothing without a media session. Muting switches audio to RecvOnly, which stops
        /// sending while still hearing the other side; unmuting restores SendRecv.
        /// </summary>
        public void ToggleMute()
        {
            if (_mediaSession == null) return;

            _isMuted = !_isMuted;

            try
            {
                if (_isMuted)
                    _mediaSession.SetMediaStreamStatus(SIPSorcery.Net.SDPMediaTypesEnum.audio, SIPSorcery.Net.MediaStreamStatusEnum.RecvOnly);
                else
                    _mediaSession.SetMediaStreamStatus(SIPSorcery.Net.SDPMediaTypesEnum.audio, SIPSorcery.Net.MediaStreamStatusEnum.SendRecv);

                _log.Log(_isMuted ? "Muted" : "Unmuted", "INFO");
            }
            catch (Exception ex)
            {
                _log.Error("Mute toggle error: " + ex.Message);
            }
        }

        /// <summary>
        /// Hold sets audio to Inactive, stopping both directions, and posts "hold". Resuming
        /// restores SendRecv and posts "on_call". StartAttendedTransferAsync and
        /// CancelAttendedTransferAsync also call this.
        /// </summary>
        public async Task ToggleHoldAsync()
        {
            if (_mediaSession == null || _userAgent == null) return;

            _isOnHold = !_isOnHold;

            try
            {
                if (_isOnHold)
                {
                    _mediaSession.SetMediaStreamStatus(SIPSorcery.Net.SDPMediaTypesEnum.audio, SIPSorcery.Net.MediaStreamStatusEnum.Inactive);

                    _webhookService.FireStatusChange(
                        "hold",
                        _currentDirection,
                        _currentRemoteNumber,
                        _currentRemoteName,
                        _currentCallId,
                        _settingsService.GetSettings().Sip.Username);
                }
                else
                {
                    _mediaSession.SetMediaStreamStatus(SIPSorcery.Net.SDPMediaTypesEnum.audio, SIPSorcery.Net.MediaStreamStatusEnum.SendRecv);

                    _webhookService.FireStatusChange(
                        "on_call",
                        _currentDirection,
                        _currentRemoteNumber,
                        _currentRemoteName,
                        _currentCallId,
                        _settingsService.GetSettings().Sip.Username);
                }

                _log.Log(_isOnHold ? "Call on hold" : "Call resumed", "INFO");
            }
            catch (Exception ex)
            {
                _log.Error("Hold toggle error: " + ex.Message);
            }
        }

        public async Task SendDtmfAsync(byte digit)
        {
            // DTMF is sent only on an active call; otherwise the method returns quietly.
            if (_userAgent == null || !_userAgent.IsCallActive) return;

            try
            {
                await _userAgent.SendDtmf(digit);
                _log.Log($"DTMF sent: {digit}", "INFO");
            }
            catch (Exception ex)
            {
                _log.Error("DTMF error: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the remote party to call the destination and waits up to 30 s for the result. On
        /// success the local call is cleaned up as "answered"; on failure the call stays up. Unlike
        /// MakeCallAsync, the URI carries no transport parameter.
        /// </summary>
        public async Task<bool> BlindTransferAsync(string destination)
        {
            if (_userAgent == null || !_userAgent.IsCallActive || _sipTransport == null)
                return false;

            try
            {
                var settings = _settingsService.GetSettings().Sip;
                var referUri = SIPURI.ParseSIPURIRelaxed($"sip:{destination}@{settings.Server}:{settings.Port}");

                _log.Log($"Blind transfer to {destination}", "INFO");

                var result = await _userAgent.BlindTransfer(
                    referUri,
                    TimeSpan.FromSeconds(30),
                    default);

                if (result)
                {
                    _log.Log("Blind transfer successful", "INFO");
                    CleanupCall("answered");
                }
                else
                {
                    _log.Warn("Blind transfer failed");
                }

                return result;
            }
            catch (Exception ex)
            {
                _log.Error("Blind transfer error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Holds the main call if it is not already held, then places a consult call on a separate
        /// user agent and media session, without a public address. If that call fails, the consult
        /// objects are dropped and the main call is resumed if held.
        /// </summary>
        public async Task<bool> StartAttendedTransferAsync(string destination)
        {
            if (_userAgent == null || !_userAgent.IsCallActive || _sipTransport == null)
                return false;

            try
            {
                if (!_isOnHold)
                    await ToggleHoldAsync();

                var settings = _settingsService.GetSettings().Sip;

                _transferAgent = new SIPUserAgent(_sipTransport, null);
                // The main call's endpoint is kept, so CleanupCall detaches the recording from it.
                var mainAudioEndPoint = _audioEndPoint;
                _transferMediaSession = CreateMediaSession();
                _audioEndPoint = mainAudioEndPoint;

                var destUri = SIPURI.ParseSIPURIRelaxed($"sip:{destination}@{settings.Server}:{settings.Port}");
                var fromHeader = $"\"{settings.DisplayName}\" <sip:{settings.Username}@{settings.Server}>";

                var callDesc = new SIPCallDescriptor(
                    settings.Username,
                    settings.Password,
                    destUri.ToString(),
                    fromHeader,
                    destUri.ToString(),
                    null,
                    null,
                    null,
                    SIPCallDirection.Out,
                    null,
                    null,
                    null);

                _log.Log($"Starting attended transfer, calling {destination}", "INFO");

                var result = await _transferAgent.Call(callDesc, _transferMediaSession);

                if (!result)
                {
                    _log.Warn("Attended transfer call failed");
                    _transferAgent = null;
                    _transferMediaSession?.Close(null);
                    _transferMediaSession = null;

                    if (_isOnHold)
                        await ToggleHoldAsync();
                }

                return result;
            }
            catch (Exception ex)
            {
                _log.Error("Attended transfer start error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Needs a consult dialogue. It asks the main call's remote party to take over that
        /// dialogue, waiting up to 30 s. On success the consult session is closed and the main call
        /// is cleaned up. On failure both calls stay as they were.
        /// </summary>
        public async Task<bool> CompleteAttendedTransferAsync()
        {
            if (_userAgent == null || _transferAgent?.Dialogue == null)
                return false;

            try
            {
                _log.Log("Completing attended transfer", "INFO");

                var result = await _userAgent.AttendedTransfer(
                    _transferAgent.Dialogue,
                    TimeSpan.FromSeconds(30),
                    default);

                if (result)
                {
                    _log.Log("Attended transfer completed", "INFO");
                    _transferAgent = null;
                    _transferMediaSession?.Close(null);
                    _transferMediaSession = null;

                    CleanupCall("answered");
                }
                else
                {
                    _log.Warn("Attended transfer failed");
                }

                return result;
            }
            catch (Exception ex)
            {
                _log.Error("Attended transfer complete error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hangs up the consult call if it is active, drops its objects and resumes the main call
        /// if it is on hold.
        /// </summary>
        public async Task CancelAttendedTransferAsync()
        {
            try
            {
                if (_transferAgent?.IsCallActive == true)
                    _transferAgent.Hangup();

                _transferMediaSession?.Close(null);
                _transferAgent = null;
                _transferMediaSession = null;

                if (_isOnHold)
                    await ToggleHoldAsync();

                _log.Log("Attended transfer cancelled", "INFO");
            }
            catch (Exception ex)
            {
                _log.Error("Cancel attended transfer error: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts a recording only when recording is enabled and a media session exists. It then
        /// feeds the recorder from two sources: frames encoded by the local endpoint and RTP
        /// packets received by the session. CleanupCall removes both handlers.
        /// </summary>
        private void StartRecordingIfEnabled(string toNumber, string fromNumber)
        {
            if (!_recordingService.IsEnabled || _mediaSession == null)
                return;

            try
            {
                // Payload type 0 makes the recorder decode the local frames as mu-law.
                int localPayloadType = 0;
                _recordingService.StartRecording(toNumber, fromNumber, localPayloadType);

                // Subscribe to local audio encoded samples (what we send)
                if (_audioEndPoint != null)
                {
                    _audioEndPoint.OnAudioSourceEncodedSample += _recordingService.OnLocalAudioEncoded;
                }

                // Subscribe to RTP packets for remote audio (what we receive/hear)
                _mediaSession.OnRtpPacketReceived += _recordingService.OnRtpPacketReceived;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to start recording: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends the current call once. The order matters: the duration, history record and webhook
        /// read the _current* fields, so they run before those fields are reset. The recorder
        /// handlers are removed before the recording stops, so no samples arrive after that.
        /// </summary>
        private void CleanupCall(string disposition)
        {
            if (_isCleaningUp) return;
            _isCleaningUp = true;

            try
            {
                // The seconds are truncated; for example, 125.9 s elapsed gives 125. An unanswered
                // call gives 0.
                var duration = _callStartTime != default
                    ? (int)(DateTime.UtcNow - _callStartTime).TotalSeconds
                    : 0;

                SaveCallRecordAsync(
                    _currentDirection,
                    _currentRemoteNumber,
                    _currentRemoteName,
                    disposition,
                    duration);

                _webhookService.FireStatusChange(
                    "available",
                    _currentDirection,
                    _currentRemoteNumber,
                    _currentRemoteName,
                    _currentCallId,
                    _settingsService.GetSettings().Sip.Username,
                    duration);

                if (_audioEndPoint != null)
                {
                    _audioEndPoint.OnAudioSourceEncodedSample -= _recordingService.OnLocalAudioEncoded;
                }

                if (_mediaSession != null)
                {
                    _mediaSession.OnRtpPacketReceived -= _recordingService.OnRtpPacketReceived;
                }

                // Not awaited: the rest of StopAndUploadAsync, including waiting for the mix loop,
                // closing the file and the upload, continues in the background.
                _recordingService.StopAndUploadAsync();

                _mediaSession?.Close(null);
                _mediaSession = null;
                _audioEndPoint = null;
                _userAgent = null;
                _pendingUas = null;
                _isMuted = false;
                _isOnHold = false;
                _currentCallId = string.Empty;
                _currentRemoteNumber = string.Empty;
                _currentRemoteName = string.Empty;
                _currentDirection = string.Empty;
                _callStartTime = default;

                // Raised last, after all call state is reset, so a handler can start a new call
                // right away.
                CallEnded?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _log.Error("CleanupCall error: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one history entry through a new CallHistoryService. The record is built before
        /// the first await, so it captures _callStartTime and _currentCallId as they are when the
        /// method is called. StartTime falls back to the current time when the call never started.
        /// </summary>
        private async Task SaveCallRecordAsync(string direction, string number, string name, string disposition, int duration)
        {
            try
            {
                var callHistoryService = new CallHistoryService(_log);
                await callHistoryService.AddCallAsync(new CallRecord
                {
                    Direction = direction,
                    RemoteNumber = number,
                    RemoteName = name,
                    StartTime = _callStartTime != default ? _callStartTime : DateTime.UtcNow,
                    DurationSeconds = duration,
                    Disposition = disposition,
                    CallId = _currentCallId
                });
            }
            catch (Exception ex)
            {
                _log.Error("Save call record error: " + ex.Message);
            }
        }

        /// <summary>
        /// Unregisters, which posts "offline", hangs up both calls, closes both media sessions and
        /// shuts the transport down. No CleanupCall runs here, so no history record or CallEnded is
        /// produced.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Unregister();
                _userAgent?.Hangup();
                _transferAgent?.Hangup();
                _mediaSession?.Close(null);
                _transferMediaSession?.Close(null);
                _sipTransport?.Shutdown();
            }
            catch (Exception ex)
            {
                _log.Error("Dispose error: " + ex.Message);
            }
        }
    }
}
