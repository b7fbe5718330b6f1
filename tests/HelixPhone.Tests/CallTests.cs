/*
 * End-to-end call tests: each builds a Phone wired to a SipPeer, registers it, and then scripts
 * the far end by hand. It reads the phone's SIP messages with peer.Next, answers them with
 * peer.Reply and sends its own with peer.Request, while a loopback UdpClient stands in for the far
 * end's RTP socket. The internal static helpers are visible to the rest of the test assembly:
 * CallAnswered sets up a connected outgoing call, Ring starts an incoming one, Receives tells
 * whether audio is flowing and LastHistoryRow waits for the call log. The assertions cover the SIP
 * exchange, the phone's state lists and events, the RTP bytes, the history row, the recording file
 * and the webhook statuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using HelixPhone.Models;
using HelixPhone.Services;
using NAudio.Wave;
using Xunit;

namespace HelixPhone.Tests;

public class CallTests
{
    /// <summary>
    /// Reads the port from the first "m=audio &lt;port&gt;" line; with no such line the group value
    /// is empty and int.Parse throws FormatException.
    /// </summary>
    internal static int SdpPort(string message) => int.Parse(Regex.Match(message, @"m=audio (\d+)").Groups[1].Value);

    /// <summary>
    /// True when an RTP packet reaches the socket within the time, after what was already sent is
    /// dropped.
    /// </summary>
    internal static async Task<bool> Receives(UdpClient rtp, int ms = 1000)
    {
        // The short wait lets packets already in flight land, and draining the queue means only
        // packets sent after this point count.
        await Task.Delay(50);
        while (rtp.Available > 0) await rtp.ReceiveAsync();
        // Task.Delay returns a plain Task, so the pattern is true only when the receive finished
        // before the timeout.
        return await Task.WhenAny(rtp.ReceiveAsync(), Task.Delay(ms)) is Task<UdpReceiveResult>;
    }

    internal static async Task<CallRecord> LastHistoryRow(Phone phone)
    {
        CallRecord? row = null;
        // Polls until the history yields a row, blocking on GetCallsAsync with .Result inside the
        // condition; the lambda stores the row it found so it can be returned.
        await TestEnvironment.WaitFor(() => (row = phone.History.GetCallsAsync(1).Result.FirstOrDefault()) != null);
        return row!;
    }

    /// <summary>
    /// The phone calls the number and the peer answers it; returns the INVITE.
    /// </summary>
    internal static async Task<(string Text, IPEndPoint From)> CallAnswered(SipPeer peer, Phone phone, UdpClient rtp, string number = "2000")
    {
        // The call is started but not awaited, so the scripted replies below can reach it; the
        // Assert further down expects it to finish true after the 200.
        var call = phone.Sip.MakeCallAsync(number);
        var invite = peer.Next("INVITE");
        peer.Reply(invite, 100, "Trying");
        peer.Reply(invite, 180, "Ringing");
        // The 200 OK's SDP names the test's own RTP port, so the phone sends this call's audio to
        // that socket, which Receives then reads.
        peer.Reply(invite, 200, "OK", $"Contact: <sip:{number}@127.0.0.1:{peer.Port}>\r\nContent-Type: application/sdp\r\n",
            SipPeer.Sdp(((IPEndPoint)rtp.Client.LocalEndPoint!).Port));
        Assert.True(await call);
        // The phone must acknowledge the 200 with an ACK before the helper returns.
        peer.Next("ACK");
        return invite;
    }

    /// <summary>
    /// Port 0 lets the system pick a free loopback port, which the tests read back from
    /// LocalEndPoint.
    /// </summary>
    internal static UdpClient Rtp() => new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// Alice at 1001 calls the phone's account 1000 with the fixed From tag "caller"; the To tag is
    /// added only for in-dialog requests such as ACK and BYE, once the phone's 180 has supplied it.
    /// </summary>
    private static string CallerHeaders(IPEndPoint contact, SipPeer peer, string? toTag = null) =>
        $"From: \"Alice\" <sip:1001@127.0.0.1>;tag=caller\r\nTo: <sip:1000@{contact}>{(toTag == null ? "" : ";tag=" + toTag)}\r\n" +
        $"Contact: <sip:1001@127.0.0.1:{peer.Port}>\r\n";

    private static Task<IncomingCallInfo> Ring(Phone phone, SipPeer peer, IPEndPoint contact, string callId, int rtpPort, string? branch = null)
    {
        var ringing = new TaskCompletionSource<IncomingCallInfo>();
        // The handler is declared first so the lambda can unsubscribe itself, which keeps a later
        // Ring in the same test from completing this stale TaskCompletionSource.
        EventHandler<IncomingCallInfo> handler = null!;
        handler = (_, info) => { phone.Sip.IncomingCallReceived -= handler; ringing.TrySetResult(info); };
        // The handler is subscribed before the INVITE goes out, so the event cannot be raised
        // before anyone is listening; WaitAsync throws TimeoutException after 5 s.
        phone.Sip.IncomingCallReceived += handler;
        peer.Request(contact, "INVITE", callId, 1, CallerHeaders(contact, peer) + "Content-Type: application/sdp\r\n",
            SipPeer.Sdp(rtpPort), branch);
        return ringing.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Outgoing_call_is_answered_sends_audio_and_is_hung_up_here()
    {
        using var peer = new SipPeer();
        using var rtp = Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);

        var invite = await CallAnswered(peer, phone, rtp);
        // The Request-URI must carry the dialled number, a port and transport=udp.
        Assert.Matches(@"^INVITE sip:2000@127\.0\.0\.1:\d+;transport=udp SIP/2\.0", invite.Text);
        Assert.Contains("\"Test User\" <sip:1000@127.0.0.1>", SipPeer.Header(invite.Text, "From"));
        Assert.Contains("m=audio", invite.Text);
        Assert.Equal(new[] { "Trying", "Ringing", "Connected" }, phone.CallStates);
        Assert.True(phone.Sip.IsInCall);
        // Audio from the phone reaches the RTP socket named in the 200's SDP.
        Assert.True(await Receives(rtp));

        var ended = new TaskCompletionSource();
        // The handler is subscribed before Hangup so that the CallEnded raised after the BYE's 200
        // is not missed.
        phone.Sip.CallEnded += (_, _) => ended.TrySetResult();
        phone.Sip.Hangup();
        var bye = peer.Next("BYE");
        // The BYE belongs to the same dialog, so its Call-ID equals the INVITE's.
        Assert.Equal(SipPeer.Header(invite.Text, "Call-ID"), SipPeer.Header(bye.Text, "Call-ID"));
        peer.Reply(bye, 200, "OK");
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(phone.Sip.IsInCall);

        var row = await LastHistoryRow(phone);
        Assert.Equal(("outbound", "2000", "answered"), (row.Direction, row.RemoteNumber, row.Disposition));
    }

    [Fact]
    public async Task Outgoing_call_refused_with_busy_fails_and_is_logged_as_failed()
    {
        using var peer = new SipPeer();
        using var phone = new Phone(null, peer);
        peer.Register(phone);

        var call = phone.Sip.MakeCallAsync("3000");
        var invite = peer.Next("INVITE");
        // The first INVITE is challenged and sent again with the account's credentials.
        peer.Reply(invite, 407, "Proxy Authentication Required", "Proxy-Authenticate: Digest realm=\"helix\", nonce=\"n1\"\r\n");
        // The phone acknowledges a non-2xx final answer to its INVITE, so this ACK is taken before
        // the retried INVITE.
        peer.Next("ACK");
        invite = peer.Next("INVITE");
        // 1000 is the phone's account user, the same one shown in its From header.
        Assert.Contains("username=\"1000\"", SipPeer.Header(invite.Text, "Proxy-Authorization"));
        peer.Reply(invite, 486, "Busy Here");

        Assert.False(await call);
        // The 486 is acknowledged too, after the call task has already finished false.
        peer.Next("ACK");
        Assert.Contains("Failed", phone.CallStates);
        var row = await LastHistoryRow(phone);
        Assert.Equal(("outbound", "3000", "failed"), (row.Direction, row.RemoteNumber, row.Disposition));
    }

    [Fact]
    public async Task Outgoing_call_hung_up_while_ringing_is_cancelled_and_does_not_connect()
    {
        using var peer = new SipPeer();
        using var phone = new Phone(null, peer);
        var contact = peer.Register(phone);

        var call = phone.Sip.MakeCallAsync("2000");
        var invite = peer.Next("INVITE");
        peer.Reply(invite, 180, "Ringing");
        // CallStates is locked while it is read because it is filled during the test; waiting for
        // Ringing ensures the 180 has been handled before the second INVITE arrives.
        await TestEnvironment.WaitFor(() => { lock (phone.CallStates) return phone.CallStates.Contains("Ringing"); });
        // A caller ringing in while this call is placed is turned away.
        peer.Request(contact, "INVITE", "in-0", 1, CallerHeaders(contact, peer) + "Content-Type: application/sdp\r\n", SipPeer.Sdp(4000));
        Assert.Contains("Call-ID: in-0", peer.Next("SIP/2.0 486").Text);
        phone.Sip.Hangup();

        var cancel = peer.Next("CANCEL");
        // A CANCEL must match the INVITE's transaction: the same Call-ID and the same top Via,
        // branch included.
        Assert.Equal(SipPeer.Header(invite.Text, "Call-ID"), SipPeer.Header(cancel.Text, "Call-ID"));
        Assert.Equal(SipPeer.Header(invite.Text, "Via"), SipPeer.Header(cancel.Text, "Via"));
        peer.Reply(cancel, 200, "OK");
        // The INVITE itself then ends with 487, which makes the call task finish false and draws
        // an ACK.
        peer.Reply(invite, 487, "Request Terminated");
        Assert.False(await call);
        peer.Next("ACK");
        // Connected must never appear, even though a 180 was seen.
        lock (phone.CallStates) Assert.DoesNotContain("Connected", phone.CallStates);
    }

    [Fact]
    public async Task Incoming_call_is_answered_recorded_busy_to_others_and_hung_up_by_the_caller()
    {
        using var peer = new SipPeer();
        using var rtp = Rtp();
        // Recording is switched on through the settings callback, so a WAV file is written for
        // this call.
        using var phone = new Phone(s => s.Recording.Enabled = true, peer);
        var contact = peer.Register(phone);

        var info = await Ring(phone, peer, contact, "in-1", ((IPEndPoint)rtp.Client.LocalEndPoint!).Port);
        Assert.Equal(("Alice", "1001"), (info.CallerName, info.CallerNumber));
        var ringing = peer.Next("SIP/2.0 180");
        // The phone's To tag from the 180 is kept, because the caller's ACK and BYE must carry it
        // to match the dialog.
        var toTag = Regex.Match(SipPeer.Header(ringing.Text, "To")!, "tag=([^;]+)").Groups[1].Value;

        await phone.Sip.AnswerCallAsync();
        var ok = peer.Next("SIP/2.0 200");
        // The 200 answers the INVITE with CSeq 1 and offers PCMU as payload type 0.
        Assert.Contains("CSeq: 1 INVITE", ok.Text);
        Assert.Contains("a=rtpmap:0 PCMU/8000", ok.Text);
        peer.Request(contact, "ACK", "in-1", 1, CallerHeaders(contact, peer, toTag));
        Assert.True(phone.Sip.IsInCall);

        // A second caller is turned away while the call goes on.
        peer.Request(contact, "INVITE", "in-2", 1, CallerHeaders(contact, peer) + "Content-Type: application/sdp\r\n", SipPeer.Sdp(4000));
        Assert.Contains("Call-ID: in-2", peer.Next("SIP/2.0 486").Text);

        // The phone's RTP port is read from the SDP in its 200 OK.
        var phoneRtp = new IPEndPoint(IPAddress.Loopback, SdpPort(ok.Text));
        // 160 samples make one 20 ms frame at 8 kHz, and every sample is the mu-law code for the
        // linear value 8000.
        var voice = Enumerable.Repeat(NAudio.Codecs.MuLawEncoder.LinearToMuLawSample(8000), 160).ToArray();
        for (ushort seq = 0; seq < 25; seq++)
        {
            // A 12-byte RTP header precedes the payload. 0x80 is version 2, byte 1 = 0 is payload
            // type 0 with no marker, byte 3 is the low byte of the sequence number and byte 7 the
            // low byte of the timestamp. For example, seq 2 writes (byte)320 = 64. The 25 packets
            // at 20 ms make half a second of voice.
            var packet = new byte[12].Concat(voice).ToArray();
            (packet[0], packet[1], packet[3], packet[7]) = ((byte)0x80, (byte)0, (byte)seq, (byte)(seq * 160));
            rtp.Send(packet, phoneRtp);
            await Task.Delay(20);
        }

        var ended = new TaskCompletionSource();
        phone.Sip.CallEnded += (_, _) => ended.TrySetResult();
        // The caller hangs up in the same dialog with CSeq 2; the phone must answer 200 and raise
        // CallEnded.
        peer.Request(contact, "BYE", "in-1", 2, CallerHeaders(contact, peer, toTag));
        Assert.Contains("CSeq: 2 BYE", peer.Next("SIP/2.0 200").Text);
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var row = await LastHistoryRow(phone);
        // RemoteName comes from the display name in the caller's From header.
        Assert.Equal(("inbound", "1001", "Alice", "answered"), (row.Direction, row.RemoteNumber, row.RemoteName, row.Disposition));

        // The caller's voice is in the recording, mixed with the silence sent from here.
        var dir = new DirectoryInfo(Path.Combine(TestEnvironment.DataHome, "HelixPhone", "recordings"));
        // Waits until a file for account 1000 and caller 1001 is larger than 44 bytes, the size of
        // a plain WAV header, so that it holds samples.
        await TestEnvironment.WaitFor(() => dir.GetFiles("1000_1001_*.wav").Any(f => f.Length > 44));
        // The newest matching file is taken, so older recordings in the folder do not count.
        using var reader = new WaveFileReader(dir.GetFiles("1000_1001_*.wav").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        // Silence from this side adds nothing to the mix, so each voice sample is expected at 0.7
        // of its decoded value.
        short expected = (short)(NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(voice[0]) * 0.7);
        // At least 1600 samples (10 of the 25 packets of 160) must match exactly, which leaves
        // room for packets lost or cut off at the start and end.
        Assert.True(Enumerable.Range(0, bytes.Length / 2).Count(i => BitConverter.ToInt16(bytes, i * 2) == expected) >= 160 * 10);
    }

    [Fact]
    public async Task Incoming_call_rejected_gets_busy_and_is_logged_as_rejected()
    {
        using var peer = new SipPeer();
        using var phone = new Phone(null, peer);
        var contact = peer.Register(phone);

        await Ring(phone, peer, contact, "in-3", 4000);
        // Rejecting sends 486 for the ringing INVITE and logs the call as rejected under the
        // caller's number.
        await phone.Sip.RejectCallAsync();

        Assert.Contains("Call-ID: in-3", peer.Next("SIP/2.0 486").Text);
        var row = await LastHistoryRow(phone);
        Assert.Equal(("inbound", "1001", "rejected"), (row.Direction, row.RemoteNumber, row.Disposition));

        // Hang up while a call rings here declines it too.
        await Ring(phone, peer, contact, "in-3b", 4000);
        phone.Sip.Hangup();
        Assert.Contains("Call-ID: in-3b", peer.Next("SIP/2.0 486").Text);
    }

    [Fact]
    public async Task Caller_giving_up_clears_the_ringing_call_so_the_next_one_rings()
    {
        using var peer = new SipPeer();
        using var phone = new Phone(null, peer);
        var contact = peer.Register(phone);
        var cancelled = new TaskCompletionSource<IncomingCallInfo>();
        // IncomingCallCancelled carries the info of the call the caller gave up on.
        phone.Sip.IncomingCallCancelled += (_, info) => cancelled.TrySetResult(info);

        // A fixed branch makes the resent INVITE and the CANCEL below belong to this INVITE's
        // transaction.
        await Ring(phone, peer, contact, "in-4", 4000, "z9hG4bKring4");
        peer.Next("SIP/2.0 180");
        // The caller's INVITE sent again is the same call: it rings again, it is not busy.
        peer.Request(contact, "INVITE", "in-4", 1, CallerHeaders(contact, peer) + "Content-Type: application/sdp\r\n",
            SipPeer.Sdp(4000), "z9hG4bKring4");
        peer.Next("SIP/2.0 180");
        // The CANCEL has no body and reuses the INVITE's branch and CSeq number.
        peer.Request(contact, "CANCEL", "in-4", 1, CallerHeaders(contact, peer), "", "z9hG4bKring4");

        // The CANCEL gets its own 200, and then the INVITE is closed with 487.
        Assert.Contains("CSeq: 1 CANCEL", peer.Next("SIP/2.0 200").Text);
        Assert.Contains("CSeq: 1 INVITE", peer.Next("SIP/2.0 487").Text);
        Assert.Equal("1001", (await cancelled.Task.WaitAsync(TimeSpan.FromSeconds(5))).CallerNumber);

        // A fresh call rings with 180 rather than 486, so the cancelled call no longer holds the
        // line.
        await Ring(phone, peer, contact, "in-5", 4000);
        Assert.Contains("Call-ID: in-5", peer.Next("SIP/2.0 180").Text);
    }

    [Fact]
    public async Task Dtmf_reaches_the_far_end_as_telephone_events()
    {
        using var peer = new SipPeer();
        using var rtp = Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);
        await CallAnswered(peer, phone, rtp);

        // 11 is the RFC 4733 event code for #.
        await phone.Sip.SendDtmfAsync(11);

        var events = new List<byte[]>();
        var until = DateTime.UtcNow.AddSeconds(2);
        // The payload starts after the 12-byte RTP header: byte 12 is the event code and the top
        // bit of byte 13 is the end flag. The loop stops after three end packets or after 2 s.
        while (DateTime.UtcNow < until && events.Count(e => (e[13] & 0x80) != 0) < 3)
        {
            var packet = (await rtp.ReceiveAsync()).Buffer;
            // Only packets of payload type 101 are kept, so audio packets on the same socket are
            // skipped.
            if ((packet[1] & 0x7F) == 101) events.Add(packet);
        }
        Assert.All(events, e => Assert.Equal(11, e[12]));
        Assert.True((events[0][1] & 0x80) != 0); // marker on the first
        Assert.Equal(3, events.Count(e => (e[13] & 0x80) != 0)); // the end packet three times
        // Bytes 4 to 7 are the RTP timestamp, which all packets of one event share; byte order
        // does not matter for the distinct count.
        Assert.Single(events.Select(e => BitConverter.ToUInt32(e, 4)).Distinct()); // one timestamp
    }

    [Fact]
    public async Task Mute_and_hold_stop_the_audio_sent_and_resume_brings_it_back()
    {
        using var peer = new SipPeer();
        using var rtp = Rtp();
        using var hook = new HttpSink();
        // The webhook points at an HttpSink, so the statuses sent during the call can be read
        // back.
        using var phone = new Phone(s => s.Webhook.EndpointUrl = hook.Url, peer);
        peer.Register(phone);
        var invite = await CallAnswered(peer, phone, rtp);
        Assert.True(await Receives(rtp));

        // Mute and hold each stop outgoing RTP, and undoing them restarts it; Receives drops what
        // was queued before each check.
        phone.Sip.ToggleMute();
        Assert.True(phone.Sip.IsMuted);
        Assert.False(await Receives(rtp));
        phone.Sip.ToggleMute();
        Assert.True(await Receives(rtp));

        await phone.Sip.ToggleHoldAsync();
        Assert.True(phone.Sip.IsOnHold);
        Assert.False(await Receives(rtp));
        await phone.Sip.ToggleHoldAsync();
        Assert.True(await Receives(rtp));

        // The far end holds the call with a re-INVITE: it is answered recvonly and the call stays.
        var dialog = $"From: {SipPeer.Header(invite.Text, "To")};tag=peer\r\nTo: {SipPeer.Header(invite.Text, "From")}\r\n";
        peer.Request(invite.From, "INVITE", SipPeer.Header(invite.Text, "Call-ID")!, 1,
            dialog + "Content-Type: application/sdp\r\n", SipPeer.Sdp(((IPEndPoint)rtp.Client.LocalEndPoint!).Port) + "a=sendonly\r\n");
        var held = peer.Next("SIP/2.0 200");
        Assert.Contains("CSeq: 1 INVITE", held.Text);
        Assert.Contains("a=recvonly", held.Text);
        peer.Request(invite.From, "ACK", SipPeer.Header(invite.Text, "Call-ID")!, 1, dialog);
        Assert.True(phone.Sip.IsInCall);
        Assert.False(await Receives(rtp));

        // Select is lazy, so every WaitFor poll runs the regex again over hook.Requests as it
        // stands at that moment.
        var statuses = hook.Requests.Select(r => Regex.Match(r.Body, "\"status\":\"(\\w+)\"").Groups[1].Value);
        await TestEnvironment.WaitFor(() => statuses.Contains("hold"));
        await TestEnvironment.WaitFor(() => statuses.Count(s => s == "on_call") == 2);
    }
}
