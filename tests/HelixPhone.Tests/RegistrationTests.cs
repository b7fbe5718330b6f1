/*
 * Registration tests in which a SipPeer acts as registrar. The peer challenges the phone's
 * REGISTER, and ChallengeAndCheck recomputes the MD5 digest the phone should send from the known
 * password and compares the two. Each test then answers with a status that drives success,
 * refusal, refresh, retransmission or unregistration. The last test checks that the registered
 * contact answers OPTIONS.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace HelixPhone.Tests;

public class RegistrationTests
{
    /// <summary>
    /// Produces lowercase hex MD5, the form digest hashes take in the Authorization header.
    /// </summary>
    private static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// Takes the value after name=, with or without quotes, up to the next quote or comma; \b keeps
    /// "nonce" from matching inside "cnonce".
    /// </summary>
    private static string Field(string auth, string name) =>
        Regex.Match(auth, $@"\b{name}=""?([^"",]*)").Groups[1].Value;

    /// <summary>
    /// Challenges the REGISTER and checks the digest answer against the password.
    /// </summary>
    private static (string Text, System.Net.IPEndPoint From) ChallengeAndCheck(SipPeer peer, bool qop, string password)
    {
        var first = peer.Next("REGISTER");
        Assert.DoesNotContain("Authorization:", first.Text);
        peer.Reply(first, 401, "Unauthorized",
            $"WWW-Authenticate: Digest realm=\"helix\", nonce=\"n0nce\"{(qop ? ", qop=\"auth\"" : "")}, algorithm=MD5\r\n");

        var second = peer.Next("REGISTER");
        var auth = SipPeer.Header(second.Text, "Authorization")!;
        var uri = Field(auth, "uri");
        Assert.Equal("1000", Field(auth, "username"));
        // The digest follows RFC 2617, with realm helix and nonce n0nce taken from the challenge:
        // HA1 = MD5(user:realm:password) and HA2 = MD5(method:uri). With qop=auth, the response
        // also hashes nc, cnonce and auth between the nonce and HA2.
        var ha1 = Md5($"1000:helix:{password}");
        var ha2 = Md5($"REGISTER:{uri}");
        var expected = qop
            ? Md5($"{ha1}:n0nce:{Field(auth, "nc")}:{Field(auth, "cnonce")}:auth:{ha2}")
            : Md5($"{ha1}:n0nce:{ha2}");
        Assert.Equal(expected, Field(auth, "response"));
        return second;
    }

    [Fact]
    public async Task Registers_with_digest_auth_reports_to_the_hook_and_unregisters_with_expires_zero()
    {
        using var peer = new SipPeer();
        using var hook = new HttpSink();
        using var phone = new Phone(s => s.Webhook.EndpointUrl = hook.Url, peer);

        phone.Sip.Register();
        var authed = ChallengeAndCheck(peer, qop: true, "secret");
        Assert.Contains("Expires: 3600", authed.Text);
        // The 200 grants the time as an expires parameter on the echoed Contact.
        peer.Reply(authed, 200, "OK", $"Contact: {SipPeer.Header(authed.Text, "Contact")};expires=3600\r\n");

        await TestEnvironment.WaitFor(() => phone.Sip.IsRegistered);
        Assert.Equal(new[] { "Registering...", "Registered" }, phone.RegistrationStates);
        Assert.Contains("\"offline\"", hook.Take().Body); // Register first ends any earlier registration.
        Assert.Contains("\"available\"", hook.Take().Body);

        // Unregistering reports offline to the hook and sends a REGISTER with Expires: 0, which
        // removes the binding.
        phone.Sip.Unregister();
        Assert.Contains("\"offline\"", hook.Take().Body);
        var removal = peer.Next("REGISTER");
        Assert.Contains("Expires: 0", removal.Text);
        peer.Reply(removal, 200, "OK");
        await TestEnvironment.WaitFor(() => phone.RegistrationStates.Contains("Unregistered"));
        Assert.False(phone.Sip.IsRegistered);
    }

    [Fact]
    public async Task A_refused_password_gives_a_failed_status()
    {
        using var peer = new SipPeer();
        // The settings hold the wrong password, so the digest is checked against it and the
        // registrar refuses with 403.
        using var phone = new Phone(s => s.Sip.Password = "wrong", peer);

        phone.Sip.Register();
        var authed = ChallengeAndCheck(peer, qop: false, "wrong");
        peer.Reply(authed, 403, "Forbidden");

        await TestEnvironment.WaitFor(() => phone.RegistrationStates.Count == 2);
        Assert.Equal("Failed: 403 Forbidden", phone.RegistrationStates[1]);
        Assert.False(phone.Sip.IsRegistered);
    }

    [Fact]
    public async Task Registers_over_tcp_and_refreshes_before_the_granted_expiry()
    {
        using var peer = new SipPeer(tcp: true);
        using var phone = new Phone(null, peer);

        phone.Sip.Register();
        var authed = ChallengeAndCheck(peer, qop: false, "secret");
        // Over TCP the Via names SIP/2.0/TCP and the Contact asks for transport=tcp.
        Assert.StartsWith("SIP/2.0/TCP", SipPeer.Header(authed.Text, "Via"));
        Assert.Contains("transport=tcp", SipPeer.Header(authed.Text, "Contact"));
        // Only 2 s are granted, so the refresh must arrive within the wait below, still asking for
        // 3600.
        peer.Reply(authed, 200, "OK", $"Contact: {SipPeer.Header(authed.Text, "Contact")};expires=2\r\n");
        await TestEnvironment.WaitFor(() => phone.Sip.IsRegistered);

        // The registrar granted 2 s: a new REGISTER comes before they run out.
        var refresh = peer.Next("REGISTER", 2000);
        Assert.Contains("Expires: 3600", refresh.Text);
    }

    [Fact]
    public async Task An_unanswered_register_is_sent_again_in_the_same_transaction()
    {
        using var peer = new SipPeer();
        using var phone = new Phone(null, peer);

        phone.Sip.Register();
        var first = peer.Next("REGISTER");
        // The first REGISTER gets no reply; the resend keeps the same Via, branch included,
        // because it is the same transaction, and answering the resend is enough to register.
        var again = peer.Next("REGISTER", 2000);
        Assert.Equal(SipPeer.Header(first.Text, "Via"), SipPeer.Header(again.Text, "Via"));
        peer.Reply(again, 200, "OK");

        await TestEnvironment.WaitFor(() => phone.Sip.IsRegistered);
    }

    [Fact]
    public void Options_to_the_registered_contact_gets_200()
    {
        using var peer = new SipPeer();
        using var phone = new Phone(null, peer);
        var contact = peer.Register(phone);

        // An OPTIONS outside any dialog (no To tag) must get a 200 that carries its CSeq and
        // Call-ID.
        peer.Request(contact, "OPTIONS", "options-1", 1,
            $"From: <sip:pbx@127.0.0.1>;tag=p1\r\nTo: <sip:1000@{contact}>\r\n");

        var ok = peer.Next("SIP/2.0 200");
        Assert.Contains("CSeq: 1 OPTIONS", ok.Text);
        Assert.Contains("Call-ID: options-1", ok.Text);
    }
}
