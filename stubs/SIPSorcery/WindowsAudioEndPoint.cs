// A small replacement for the SIPSorceryMedia.Windows package, written from HelixPhone's calls
// (NuGet does not serve it here): the sound device through NAudio's WaveIn and WaveOut (the event-driven ones).
// Where there is no sound device (no winmm, as on Linux) it stands in for a microphone that hears
// silence, still raising a 20 ms frame of encoded silence every 20 ms, and plays nothing.
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public class WindowsAudioEndPoint : IAudioSource, IAudioSink
{
    /// <summary>
    /// Capture and playback run at a fixed 8 kHz, 16-bit mono whatever payload type is set, while
    /// SIPSorcery's endpoint follows the clock rate of the chosen audio format.
    /// </summary>
    private const int SampleRate = 8000;
    private const int FrameMilliseconds = 20;
    private static readonly WaveFormat Pcm = new(SampleRate, 16, 1);

    private readonly AudioEncoder _encoder;
    private readonly int _outputDeviceIndex;
    private readonly int _inputDeviceIndex;
    private readonly bool _disableSource;
    private readonly bool _disableSink;
    private int _payloadType;
    private WaveIn? _waveIn;
    private WaveOut? _waveOut;
    private BufferedWaveProvider? _playBuffer;
    private CancellationTokenSource? _silenceCts;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;

    public WindowsAudioEndPoint(AudioEncoder audioEncoder, int audioOutDeviceIndex, int audioInDeviceIndex,
        bool disableSource, bool disableSink)
    {
        _encoder = audioEncoder;
        _outputDeviceIndex = audioOutDeviceIndex;
        _inputDeviceIndex = audioInDeviceIndex;
        _disableSource = disableSource;
        _disableSink = disableSink;
    }

    public void SetAudioSourceFormat(int payloadType) => _payloadType = payloadType;

    public Task StartAudio()
    {
        if (!_disableSink)
        {
            try
            {
                _playBuffer = new BufferedWaveProvider(Pcm) { DiscardOnBufferOverflow = true };
                _waveOut = new WaveOut { DeviceNumber = _outputDeviceIndex };
                _waveOut.Init(_playBuffer);
                _waveOut.Play();
            }
            catch (Exception)
            {
                _waveOut = null;
                _playBuffer = null;
            }
        }

        if (!_disableSource)
        {
            try
            {
                _waveIn = new WaveIn { DeviceNumber = _inputDeviceIndex, WaveFormat = Pcm, BufferMilliseconds = FrameMilliseconds };
                _waveIn.DataAvailable += (_, e) =>
                {
                    var pcm = new short[e.BytesRecorded / 2];
                    Buffer.BlockCopy(e.Buffer, 0, pcm, 0, pcm.Length * 2);
                    RaiseEncoded(pcm);
                };
                _waveIn.StartRecording();
            }
            catch (Exception)
            {
                _waveIn = null;
                _silenceCts = new CancellationTokenSource();
                _ = SilenceLoop(_silenceCts.Token);
            }
        }
        return Task.CompletedTask;
    }

    private async Task SilenceLoop(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(FrameMilliseconds));
        var silence = new short[SampleRate * FrameMilliseconds / 1000];
        try
        {
            while (await timer.WaitForNextTickAsync(ct)) RaiseEncoded(silence);
        }
        catch (OperationCanceledException) { }
    }

    private void RaiseEncoded(short[] pcm) =>
        OnAudioSourceEncodedSample?.Invoke((uint)pcm.Length, _encoder.EncodeAudio(pcm, _payloadType));

    public void GotAudioRtp(int payloadType, byte[] payload)
    {
        if (_playBuffer == null) return;
        var pcm = _encoder.DecodeAudio(payload, payloadType);
        var bytes = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        _playBuffer.AddSamples(bytes, 0, bytes.Length);
    }

    public Task CloseAudio()
    {
        _silenceCts?.Cancel();
        try { _waveIn?.StopRecording(); _waveIn?.Dispose(); } catch (Exception) { }
        try { _waveOut?.Stop(); _waveOut?.Dispose(); } catch (Exception) { }
        _waveIn = null;
        _waveOut = null;
        return Task.CompletedTask;
    }
}
