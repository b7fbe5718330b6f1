/*
 * Drives blind and attended transfers end to end. The phone registers with a scripted SipPeer and
 * gets an answered call through the CallTests helpers. The test then plays the far side, reading
 * each REFER, INVITE, BYE or CANCEL the phone sends and replying with the code under test.
 * Outcomes are judged from the task results, the phone's call flags, the history row and which RTP
 * socket receives media.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace HelixPhone.Tests;

public class TransferTests
{
    /// <summary>
    /// Takes the value after tag= up to the next ; or &gt;, so "&lt;sip:1000@h&gt;;tag=abc" gives
    /// abc.
    /// </summary>
    private static string Tag(string header) => Regex.Match(header, "tag=([^;>]+)").Groups[1].Value;

    [Fact]
    public async Task Blind_transfer_accepted_ends_the_call_here_and_progress_notifies_get_200()
    {
        using var peer = new SipPeer();
        using var rtp = CallTests.Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);
        var invite = await CallTests.CallAnswered(peer, phone, rtp);

        // The transfer task is started but not awaited, so the test can answer the REFER it sends.
        var transfer = phone.Sip.BlindTransferAsync("3000");
        var refer = peer.Next("REFER");
        // Refer-To carries the target number at the configured server address and port.
        Assert.Equal($"<sip:3000@127.0.0.1:{peer.Port}>", SipPeer.Header(refer.Text, "Refer-To"));
        Assert.Contains("sip:1000@127.0.0.1", SipPeer.Header(refer.Text, "Referred-By"));
        peer.Reply(refer, 202, "Accepted");

        // After the 202 the call ends on this side, yet its history row still shows it as
        // answered.
        Assert.True(await transfer);
        Assert.False(phone.Sip.IsInCall);
        var row = await CallTests.LastHistoryRow(phone);
        Assert.Equal(("outbound", "2000", "answered"), (row.Direction, row.RemoteNumber, row.Disposition));

        // The NOTIFY goes to the Contact from the phone's call INVITE, inside the REFER's dialog
        // with From and To swapped. It carries a 200 status line as its body, and the phone must
        // answer 200 for CSeq 1 NOTIFY.
        var contact = Regex.Match(SipPeer.Header(invite.Text, "Contact")!, @"@([\d.]+):(\d+)");
        peer.Request(new IPEndPoint(IPAddress.Parse(contact.Groups[1].Value), int.Parse(contact.Groups[2].Value)), "NOTIFY",
            SipPeer.Header(refer.Text, "Call-ID")!, 1,
            $"From: {SipPeer.Header(refer.Text, "To")}\r\nTo: {SipPeer.Header(refer.Text, "From")}\r\nEvent: refer\r\n",
            "SIP/2.0 200 OK");
        Assert.Contains("CSeq: 1 NOTIFY", peer.Next("SIP/2.0 200").Text);
    }

    [Fact]
    public async Task Blind_transfer_refused_keeps_the_call()
    {
        using var peer = new SipPeer();
        using var rtp = CallTests.Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);
        await CallTests.CallAnswered(peer, phone, rtp);

        var transfer = phone.Sip.BlindTransferAsync("3000");
        // A 603 final answer makes the task return false and leaves the call up.
        peer.Reply(peer.Next("REFER"), 603, "Declined");

        Assert.False(await transfer);
        Assert.True(phone.Sip.IsInCall);
    }

    /// <summary>
    /// The first call is answered, then the consult call to 3000 is answered too; returns the
    /// first INVITE and the consult INVITE.
    /// </summary>
    private static async Task<(string First, string Consult)> Consulting(SipPeer peer, Phone phone, System.Net.Sockets.UdpClient rtp,
        System.Net.Sockets.UdpClient consultRtp)
    {
        var first = await CallTests.CallAnswered(peer, phone, rtp);
        // The consult INVITE is answered with SDP on the second RTP socket, and the phone must
        // then ACK. The first call is left on hold, so media reaches only consultRtp.
        var start = phone.Sip.StartAttendedTransferAsync("3000");
        var consult = peer.Next("INVITE sip:3000@");
        peer.Reply(consult, 200, "OK", $"Contact: <sip:3000@127.0.0.1:{peer.Port}>\r\nContent-Type: application/sdp\r\n",
            SipPeer.Sdp(((IPEndPoint)consultRtp.Client.LocalEndPoint!).Port));
        Assert.True(await start);
        peer.Next("ACK");
        Assert.True(phone.Sip.IsInAttendedTransfer);
        Assert.True(phone.Sip.IsOnHold);
        Assert.False(await CallTests.Receives(rtp));
        Assert.True(await CallTests.Receives(consultRtp));
        return (first.Text, consult.Text);
    }

    [Fact]
    public async Task Attended_transfer_completes_with_a_refer_that_replaces_the_consult_call()
    {
        using var peer = new SipPeer();
        using var rtp = CallTests.Rtp();
        using var consultRtp = CallTests.Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);
        var (first, consult) = await Consulting(peer, phone, rtp, consultRtp);

        var complete = phone.Sip.CompleteAttendedTransferAsync();
        var refer = peer.Next("REFER");
        // The REFER travels in the first call's dialog. Its Refer-To carries an escaped Replaces
        // naming the consult dialog: its Call-ID, the peer's to-tag set by Reply, and the phone's
        // own From tag.
        Assert.Equal(SipPeer.Header(first, "Call-ID"), SipPeer.Header(refer.Text, "Call-ID"));
        var replaces = Uri.UnescapeDataString(Regex.Match(SipPeer.Header(refer.Text, "Refer-To")!, @"\?Replaces=([^>]+)").Groups[1].Value);
        Assert.Equal($"{SipPeer.Header(consult, "Call-ID")};to-tag=peer;from-tag={Tag(SipPeer.Header(consult, "From")!)}", replaces);
        Assert.StartsWith($"<sip:3000@127.0.0.1", SipPeer.Header(refer.Text, "Refer-To"));
        peer.Reply(refer, 202, "Accepted");

        Assert.True(await complete);
        Assert.False(phone.Sip.IsInCall);
    }

    [Fact]
    public async Task Cancelled_attended_transfer_hangs_up_the_consult_call_and_resumes_the_first()
    {
        using var peer = new SipPeer();
        using var rtp = CallTests.Rtp();
        using var consultRtp = CallTests.Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);
        var (_, consult) = await Consulting(peer, phone, rtp, consultRtp);

        // Cancelling sends BYE on the consult dialog and takes the first call off hold, so media
        // returns to the first socket.
        await phone.Sip.CancelAttendedTransferAsync();

        var bye = peer.Next("BYE");
        Assert.Equal(SipPeer.Header(consult, "Call-ID"), SipPeer.Header(bye.Text, "Call-ID"));
        peer.Reply(bye, 200, "OK");
        Assert.False(phone.Sip.IsInAttendedTransfer);
        Assert.False(phone.Sip.IsOnHold);
        Assert.True(phone.Sip.IsInCall);
        Assert.True(await CallTests.Receives(rtp));
    }

    [Fact]
    public async Task Hang_up_while_the_consult_call_rings_ends_the_first_and_cancels_the_consult()
    {
        using var peer = new SipPeer();
        using var rtp = CallTests.Rtp();
        using var phone = new Phone(null, peer);
        peer.Register(phone);
        var first = await CallTests.CallAnswered(peer, phone, rtp);
        var start = phone.Sip.StartAttendedTransferAsync("3000");
        var consult = peer.Next("INVITE sip:3000@");
        // At 180 the consult is still ringing, so hang-up ends the first call with BYE and the
        // consult with CANCEL. The 487 for the consult INVITE then makes the start task return
        // false.
        peer.Reply(consult, 180, "Ringing");

        phone.Sip.Hangup();
        Assert.Equal(SipPeer.Header(first.Text, "Call-ID"), SipPeer.Header(peer.Next("BYE").Text, "Call-ID"));
        var cancel = peer.Next("CANCEL");
        Assert.Equal(SipPeer.Header(consult.Text, "Call-ID"), SipPeer.Header(cancel.Text, "Call-ID"));
        peer.Reply(cancel, 200, "OK");
        peer.Reply(consult, 487, "Request Terminated");
        Assert.False(await start);
        Assert.False(phone.Sip.IsInAttendedTransfer);
    }
}
