/*
 * Exercises the settings, call history, webhook and recording services directly, against the
 * temporary data folder and the local HTTP sink from the test support. Each test saves its own
 * AppSettings through a SettingsService before building the service under test. The services are
 * handed a SettingsService, so what they see is what was last saved. History is cleared first
 * because the database persists across tests.
 */
using System.Net;
using HelixPhone.Data;
using HelixPhone.Models;
using HelixPhone.Services;
using NAudio.Wave;
using SIPSorcery.Net;
using Xunit;

namespace HelixPhone.Tests;

public class ServicesTests
{
    [Fact]
    public void Settings_saved_are_read_back_by_a_new_service()
    {
        // Port and AutoRegister are never set here, so the asserted 5060 and true are what an
        // untouched default reads back as.
        var settings = new AppSettings();
        settings.Sip.Server = "pbx.example";
        settings.Sip.Transport = "TCP";
        settings.Recording.Enabled = true;
        settings.General.CloseToTray = false;
        new SettingsService().SaveSettings(settings);

        // A second SettingsService is used so the values must come from the saved store, not from
        // the instance that wrote them.
        var read = new SettingsService().GetSettings();

        Assert.Equal("pbx.example", read.Sip.Server);
        Assert.Equal("TCP", read.Sip.Transport);
        Assert.Equal(5060, read.Sip.Port);
        Assert.True(read.Recording.Enabled);
        Assert.False(read.General.CloseToTray);
        Assert.True(read.General.AutoRegister);
    }

    [Fact]
    public async Task History_lists_newest_first_within_the_limit_and_clears()
    {
        // Every test shares this database, so it is created if absent and emptied before rows are
        // added.
        AppDbContext.EnsureCreated();
        var history = new CallHistoryService(new LogService());
        await history.ClearHistoryAsync();
        var start = DateTime.UtcNow;
        // Rows go in as 1, 3, 2 with start times that many minutes ahead. Newest-first order is
        // therefore 103, 102, 101, and a limit of 2 keeps 103 and 102. This shows the order comes
        // from StartTime and not from insertion.
        foreach (var n in new[] { 1, 3, 2 })
            await history.AddCallAsync(new CallRecord { RemoteNumber = $"10{n}", StartTime = start.AddMinutes(n), Direction = "outbound" });

        Assert.Equal(new[] { "103", "102", "101" }, (await history.GetCallsAsync()).Select(c => c.RemoteNumber));
        Assert.Equal(new[] { "103", "102" }, (await history.GetCallsAsync(2)).Select(c => c.RemoteNumber));

        await history.ClearHistoryAsync();
        Assert.Empty(await history.GetCallsAsync());
    }

    [Fact]
    public void Webhook_posts_the_status_with_the_key_and_sends_nothing_without_a_url()
    {
        using var sink = new HttpSink();
        var settings = new AppSettings();
        settings.Webhook.EndpointUrl = sink.Url;
        settings.Webhook.ApiKey = "hook-key";
        var settingsService = new SettingsService();
        settingsService.SaveSettings(settings);
        var webhook = new WebhookService(settingsService, new LogService());

        // Unlike the sync form, this call gives no promise that the post is done on return, so
        // Take waits up to five seconds for it.
        webhook.FireStatusChange("on_call", "inbound", "555", "Ann", "call-1", "1000", 12);
        var posted = sink.Take();
        Assert.Equal("Bearer hook-key", posted.Auth);
        Assert.Contains("\"status\":\"on_call\"", posted.Body);
        Assert.Contains("\"remoteNumber\":\"555\"", posted.Body);
        Assert.Contains("\"duration\":12", posted.Body);

        // The sync form has posted before it returns.
        webhook.FireStatusChangeSync("offline", "1000");
        Assert.True(sink.Requests.TryTake(out var offline));
        Assert.Contains("\"status\":\"offline\"", offline.Body);

        // A blank endpoint is saved through the same SettingsService the webhook holds. Neither
        // form may then post, which is checked by waiting 500 ms and finding no request.
        settings.Webhook.EndpointUrl = " ";
        settingsService.SaveSettings(settings);
        webhook.FireStatusChange("available", null, null, null, null, "1000");
        webhook.FireStatusChangeSync("offline", "1000");
        Assert.False(sink.Requests.TryTake(out _, 500));
    }

    [Fact]
    public async Task Recording_mixes_both_sides_into_a_wav_and_uploads_it_with_the_key()
    {
        using var sink = new HttpSink();
        var settings = new AppSettings();
        settings.Recording.Enabled = true;
        settings.Recording.UploadUrl = sink.Url;
        settings.Recording.ApiKey = "rec-key";
        var settingsService = new SettingsService();
        settingsService.SaveSettings(settings);
        var recording = new CallRecordingService(settingsService, new LogService());

        // Each round feeds 160 µ-law samples per side, so three rounds give 480 samples of 16-bit
        // audio, or 960 bytes.
        recording.StartRecording("2000", "1000", 0);
        var local = Enumerable.Repeat(NAudio.Codecs.MuLawEncoder.LinearToMuLawSample(1000), 160).ToArray();
        var remote = Enumerable.Repeat(NAudio.Codecs.MuLawEncoder.LinearToMuLawSample(-3000), 160).ToArray();
        for (int i = 0; i < 3; i++)
        {
            recording.OnLocalAudioEncoded(160, local);
            recording.OnRtpPacketReceived(new IPEndPoint(IPAddress.Loopback, 4000), SDPMediaTypesEnum.audio,
                new RTPPacket { Header = new RTPHeader { PayloadType = 0 }, Payload = remote });
        }
        await recording.StopAndUploadAsync();

        var upload = sink.Take();
        Assert.Equal("Bearer rec-key", upload.Auth);
        // The sink reads the body as Latin-1, so the file name prefix and the WAV RIFF marker can
        // be found in the raw upload.
        Assert.Contains("2000_1000_", upload.Body);
        Assert.Contains("RIFF", upload.Body);

        // The newest file with the 2000_1000_ prefix under the test data folder is the one just
        // written.
        var file = new DirectoryInfo(Path.Combine(TestEnvironment.DataHome, "HelixPhone", "recordings"))
            .GetFiles("2000_1000_*.wav").OrderBy(f => f.LastWriteTimeUtc).Last();
        using var reader = new WaveFileReader(file.FullName);
        var samples = new byte[reader.Length];
        reader.ReadExactly(samples);
        Assert.Equal(480 * 2, samples.Length);
        // Each mixed sample is expected to be each side decoded, scaled by 0.7 and truncated to
        // int, then summed. The constant inputs make all 480 samples equal.
        int expected = (int)(NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(local[0]) * 0.7)
                       + (int)(NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(remote[0]) * 0.7);
        Assert.All(Enumerable.Range(0, 480), i => Assert.Equal(expected, BitConverter.ToInt16(samples, i * 2)));
    }
}
