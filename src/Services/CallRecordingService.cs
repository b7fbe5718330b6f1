/*
 * Records a call to an 8 kHz, 16-bit mono WAV file. The outgoing and incoming G.711 audio are
 * decoded into two queues, and a timer-driven background loop mixes them. StartRecording opens the
 * file and starts the loop. OnLocalAudioEncoded and OnRtpPacketReceived fill the queues only while
 * _isRecording is set. StopAndUploadAsync stops the loop, flushes what is left and closes the
 * file. If an upload URL is configured, it then posts the file in the background with up to three
 * attempts.
 */
using System.Collections.Concurrent;
using System.IO;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace HelixPhone.Services;

public class CallRecordingService
{
    /// <summary>
    /// Recordings are stored under the user's local application data folder, in
    /// HelixPhone\recordings; StartRecording creates the folder if it is missing.
    /// </summary>
    private static readonly string RecordingsDir = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "HelixPhone", "recordings");

    private readonly SettingsService _settings;
    private readonly LogService _log;

    private WaveFileWriter? _waveWriter;
    /// <summary>
    /// Producer/consumer buffers of decoded samples. The two packet callbacks enqueue into them and
    /// the mix loop dequeues from them. StartRecording creates fresh queues, and StopAndUploadAsync
    /// sets them to null.
    /// </summary>
    private ConcurrentQueue<short>? _localQueue;
    private ConcurrentQueue<short>? _remoteQueue;
    private CancellationTokenSource? _mixCts;
    private Task? _mixTask;
    private string? _currentFilePath;
    /// <summary>
    /// Gates the two callbacks and both public entry points: StartRecording returns early while it
    /// is set, and StopAndUploadAsync returns early while it is clear.
    /// </summary>
    private bool _isRecording;
    /// <summary>
    /// The payload type used to decode local samples. DecodeG711 treats 8 as A-law and any other
    /// value as mu-law.
    /// </summary>
    private int _localPayloadType;
    /// <summary>
    /// False until both queues first hold 400 samples. Once it is true, every tick mixes whatever
    /// is queued, even when one side is short.
    /// </summary>
    private bool _mixStarted;

    /// <summary>
    /// Shared by every upload. The 30 s timeout applies to each attempt separately.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    public CallRecordingService(SettingsService settings, LogService log)
    {
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Reads the settings on every access, so a changed setting takes effect at the next call's
    /// start.
    /// </summary>
    public bool IsEnabled => _settings.GetSettings().Recording.Enabled;

    /// <summary>
    /// Does nothing while a recording is already running. Non-digits are stripped from both
    /// numbers, so "ext-101" becomes "101". The file name is
    /// to_from_year_month_day_hour_minute_epochMs.wav: local-time parts padded to two digits, plus
    /// the UTC Unix time in milliseconds to keep names unique within a minute.
    /// </summary>
    public void StartRecording(string toNumber, string fromNumber, int localPayloadType)
    {
        if (_isRecording) return;

        try
        {
            Directory.CreateDirectory(RecordingsDir);

            var cleanTo = System.Text.RegularExpressions.Regex.Replace(toNumber, @"[^\d]", "");
            var cleanFrom = System.Text.RegularExpressions.Regex.Replace(fromNumber, @"[^\d]", "");
            var now = DateTime.Now;
            var epochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var fileName = $"{cleanTo}_{cleanFrom}_{now.Year}_{now.Month:D2}_{now.Day:D2}_{now.Hour:D2}_{now.Minute:D2}_{epochMs}.wav";
            _currentFilePath = System.IO.Path.Combine(RecordingsDir, fileName);

            _localPayloadType = localPayloadType;
            _mixStarted = false;
            _localQueue = new ConcurrentQueue<short>();
            _remoteQueue = new ConcurrentQueue<short>();

            // Matches what DecodeG711 produces: one 16-bit sample per G.711 byte, at G.711's 8000
            // Hz rate.
            var waveFormat = new WaveFormat(8000, 16, 1);
            _waveWriter = new WaveFileWriter(_currentFilePath, waveFormat);

            _mixCts = new CancellationTokenSource();
            // Set before the loop starts and before the writer can be used by it, so samples
            // arriving from now on are queued.
            _isRecording = true;

            // The mix loop runs on the thread pool and ends when _mixCts is cancelled by
            // StopAndUploadAsync.
            _mixTask = Task.Run(() => MixLoop(_mixCts.Token));

            _log.Log("Recording started: " + fileName, "INFO");
        }
        catch (Exception ex)
        {
            _log.Error("Failed to start recording: " + ex.Message);
            // On failure the recording stays off. The callbacks then drop all audio, and
            // StopAndUploadAsync returns at once.
            _isRecording = false;
        }
    }

    /// <summary>
    /// Receives each encoded frame the local audio source produces. The frame is decoded with the
    /// payload type stored by StartRecording, and a decode failure costs only that frame.
    /// </summary>
    public void OnLocalAudioEncoded(uint durationRtpUnits, byte[] encodedSample)
    {
        if (!_isRecording || _localQueue == null) return;
        try
        {
            var linear = DecodeG711(encodedSample, _localPayloadType);
            foreach (var sample in linear)
                _localQueue.Enqueue(sample);
        }
        catch (Exception ex)
        {
            _log.Debug("Recording local decode error: " + ex.Message);
        }
    }

    /// <summary>
    /// Receives every RTP packet of the call. Packets that are not audio are skipped. Each audio
    /// packet is decoded with its own header payload type, so the remote codec is read per packet.
    /// </summary>
    public void OnRtpPacketReceived(
        System.Net.IPEndPoint remoteEndPoint,
        SIPSorcery.Net.SDPMediaTypesEnum mediaType,
        SIPSorcery.Net.RTPPacket rtpPacket)
    {
        if (!_isRecording || _remoteQueue == null) return;
        if (mediaType != SIPSorcery.Net.SDPMediaTypesEnum.audio) return;

        try
        {
            var payload = rtpPacket.Payload;
            var payloadType = rtpPacket.Header.PayloadType;
            var linear = DecodeG711(payload, payloadType);
            foreach (var sample in linear)
                _remoteQueue.Enqueue(sample);
        }
        catch (Exception ex)
        {
            _log.Debug("Recording remote decode error: " + ex.Message);
        }
    }

    /// <summary>
    /// Payload type 8 is PCMA (A-law) in the standard RTP audio profile; any other value is decoded
    /// as PCMU (mu-law). Each byte becomes one sample, so a 160-byte payload yields 160 samples,
    /// which is 20 ms at 8 kHz.
    /// </summary>
    private static short[] DecodeG711(byte[] encoded, int payloadType)
    {
        var result = new short[encoded.Length];
        for (int i = 0; i < encoded.Length; i++)
        {
            result[i] = payloadType == 8
                ? NAudio.Codecs.ALawDecoder.ALawToLinearSample(encoded[i])
                : NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(encoded[i]);
        }
        return result;
    }

    /// <summary>
    /// Each 20 ms tick writes at most 320 samples. At 8 kHz, 20 ms is 160 samples, so this cap lets
    /// the loop drain up to twice real time and catch up on a backlog.
    /// </summary>
    private async Task MixLoop(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));

            while (await timer.WaitForNextTickAsync(ct))
            {
                var localCount = _localQueue?.Count ?? 0;
                var remoteCount = _remoteQueue?.Count ?? 0;

                if (!_mixStarted)
                {
                    // The first write waits until each side has at least 400 samples (50 ms)
                    // buffered. Until then ticks are skipped, so the file does not begin with one
                    // side alone.
                    if (localCount < 400 || remoteCount < 400) continue;
                    _mixStarted = true;
                }

                var numSamples = Math.Max(localCount, remoteCount);
                // Both queues are empty, so this tick writes nothing.
                if (numSamples == 0) continue;

                var samplesToMix = Math.Min(numSamples, 320);
                WriteMixedSamples(samplesToMix);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Error("Recording mix loop error: " + ex.Message);
        }
    }

    /// <summary>
    /// Dequeues count pairs of samples and writes them as one PCM block. If one queue runs dry,
    /// TryDequeue leaves that side at 0, which is silence, while the other side is still written.
    /// </summary>
    private void WriteMixedSamples(int count)
    {
        if (_waveWriter == null) return;

        var output = new byte[count * 2];

        for (int i = 0; i < count; i++)
        {
            short local = 0, remote = 0;
            _localQueue?.TryDequeue(out local);
            _remoteQueue?.TryDequeue(out remote);

            // Each side is scaled to 70% before summing, and the sum is clamped to 16 bits. For
            // example, 20000 and 20000 give 14000 + 14000 = 28000, which fits. 30000 and 30000
            // give 42000, which is clamped to 32767.
            var mixed = (short)Math.Clamp((int)(local * 0.7) + (int)(remote * 0.7), short.MinValue, short.MaxValue);

            // WAV PCM stores samples little-endian, so the low byte is written first; for example,
            // -2 is written as 0xFE then 0xFF.
            output[i * 2] = (byte)(mixed & 0xFF);
            output[i * 2 + 1] = (byte)((mixed >> 8) & 0xFF);
        }

        try
        {
            _waveWriter.Write(output, 0, output.Length);
        }
        catch (Exception ex)
        {
            _log.Debug("Recording write error: " + ex.Message);
        }
    }

    public async Task StopAndUploadAsync()
    {
        if (!_isRecording) return;

        // Cleared first, so the callbacks stop enqueueing before the final flush below.
        _isRecording = false;

        try
        {
            _mixCts?.Cancel();

            if (_mixTask != null)
            {
                // Waits up to 5 s for the loop to notice cancellation. After a timeout, stopping
                // continues regardless.
                try { await _mixTask.WaitAsync(TimeSpan.FromSeconds(5)); }
                catch (TimeoutException) { }
            }

            // The samples still queued are written in one block sized to the longer queue, so this
            // write can exceed the 320-sample cap.
            var leftover = Math.Max(_localQueue?.Count ?? 0, _remoteQueue?.Count ?? 0);
            if (leftover > 0)
                WriteMixedSamples(leftover);

            // Disposing NAudio's WaveFileWriter writes the final header lengths, so the file
            // becomes playable only after this line.
            _waveWriter?.Dispose();
            _waveWriter = null;
            _mixCts?.Dispose();
            _mixCts = null;
            _localQueue = null;
            _remoteQueue = null;

            _log.Log("Recording stopped", "INFO");

            // The path is taken and cleared here so that the next StartRecording begins with fresh
            // state while the upload below still has this file.
            var filePath = _currentFilePath;
            _currentFilePath = null;

            if (filePath != null && File.Exists(filePath))
            {
                var recSettings = _settings.GetSettings().Recording;
                if (!string.IsNullOrWhiteSpace(recSettings.UploadUrl))
                {
                    // The upload runs in the background; this method returns without waiting for
                    // it. The upload settings are read at stop time.
                    _ = Task.Run(() => UploadRecordingAsync(
                        filePath, recSettings.UploadUrl, recSettings.ApiKey));
                }
                else
                {
                    _log.Log("Recording saved locally: " + filePath, "INFO");
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error("Stop recording error: " + ex.Message);
        }
    }

    /// <summary>
    /// Tries the upload up to three times and stops at the first success status. A failure status
    /// and an exception both count as a failed attempt.
    /// </summary>
    private async Task UploadRecordingAsync(string filePath, string uploadUrl, string apiKey)
    {
        const int maxRetries = 3;

        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                // The file is reopened on every attempt, so each retry sends it from the start.
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                using var content = new MultipartFormDataContent();
                var streamContent = new StreamContent(fileStream);
                streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
                content.Add(streamContent, "file", System.IO.Path.GetFileName(filePath));

                using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl) { Content = content };

                // The Authorization header is sent only when an API key is set.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                }

                var response = await HttpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    _log.Log($"Recording uploaded: {System.IO.Path.GetFileName(filePath)} -> {response.StatusCode}", "INFO");
                    return;
                }

                _log.Warn($"Recording upload attempt {attempt + 1} failed: {response.StatusCode}");
            }
            catch (Exception ex)
            {
                _log.Warn($"Recording upload attempt {attempt + 1} error: {ex.Message}");
            }

            // The pause falls only between attempts, so three failed attempts wait 2 s twice.
            if (attempt < maxRetries - 1)
                await Task.Delay(2000);
        }

        _log.Error($"Recording upload failed after {maxRetries} attempts: " + System.IO.Path.GetFileName(filePath));
    }
}
