/*
 * Lists NAudio wave-in and wave-out devices as index and name pairs, and plays a short sine test
 * tone on a chosen output device. Failures are logged through LogService instead of thrown. A
 * failed enumeration returns whatever devices were collected before the error. The test tone plays
 * in the background and is stopped and disposed by a delayed continuation, so callers never wait
 * for it.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace HelixPhone.Services;

public class AudioDevice
{
    /// <summary>
    /// Set from the loop counter during enumeration, so it is the device's NAudio device number.
    /// </summary>
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// List controls show the product name, because they display items through ToString.
    /// </summary>
    public override string ToString() => Name;
}

public class AudioService
{
    private readonly LogService _log;

    public AudioService(LogService log)
    {
        _log = log;
    }

    public List<AudioDevice> GetInputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            // The try surrounds the whole loop, so an exception partway through keeps the devices
            // already added and returns a partial list.
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                var caps = WaveInEvent.GetCapabilities(i);
                devices.Add(new AudioDevice { Index = i, Name = caps.ProductName });
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Error enumerating input devices: {ex.Message}");
        }
        return devices;
    }

    public List<AudioDevice> GetOutputDevices()
    {
        var devices = new List<AudioDevice>();
        try
        {
            for (int i = 0; i < WaveOut.DeviceCount; i++)
            {
                var caps = WaveOut.GetCapabilities(i);
                devices.Add(new AudioDevice { Index = i, Name = caps.ProductName });
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Error enumerating output devices: {ex.Message}");
        }
        return devices;
    }

    /// <summary>
    /// Returns true as soon as playback has started, not when the tone ends; false only if
    /// creating, initialising or starting the device throws.
    /// </summary>
    public bool TestAudio(int outputDeviceIndex)
    {
        WaveOutEvent? waveOut = null;
        try
        {
            waveOut = new WaveOutEvent { DeviceNumber = outputDeviceIndex };
            // SignalGenerator at an 8000 Hz sample rate with one channel produces an endless 440
            // Hz sine; Take cuts it to 500 ms so the stream ends by itself.
            var sine = new OffsetSampleProvider(
                new SignalGenerator(8000, 1)
                {
                    Frequency = 440,
                    Type = SignalGeneratorType.Sin
                })
            {
                Take = TimeSpan.FromMilliseconds(500)
            };

            waveOut.Init(sine);
            waveOut.Play();

            // Waits 600 ms, 100 ms longer than the 500 ms tone, then stops and disposes the
            // device; the continuation is not awaited, so the method returns at once.
            Task.Delay(600).ContinueWith(_ =>
            {
                waveOut.Stop();
                waveOut.Dispose();
            });

            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Audio test failed: {ex.Message}");
            // waveOut is still null if the constructor threw, hence the null-conditional dispose.
            waveOut?.Dispose();
            return false;
        }
    }
}
