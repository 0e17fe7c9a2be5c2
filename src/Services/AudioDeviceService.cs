/*
 * Lists Windows audio endpoints through the Core Audio API and runs a microphone loopback test.
 * Device listing and default lookups each open a short-lived MMDeviceEnumerator and return
 * AudioDevice snapshots, with defaults taken from the Communications role. The mic test maps the
 * chosen endpoint ID to a WaveIn device index and records 16-bit mono at 48 kHz. It plays the
 * captured audio straight back and reports a smoothed level until its token is cancelled.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GaldaRen.WPF.Services;

/// <summary>
/// Immutable snapshot of one endpoint; Id holds the Core Audio endpoint ID that RunMicTestAsync
/// expects as deviceId.
/// </summary>
public sealed class AudioDevice
{
    public string Id           { get; init; } = "";
    public string FriendlyName { get; init; } = "";
    public bool   IsDefault    { get; init; }
    public DataFlow Flow       { get; init; }

    public override string ToString() => FriendlyName;
}

public sealed class AudioDeviceService
{
    public static readonly AudioDeviceService Instance = new();

    private AudioDeviceService() { }

    public IReadOnlyList<AudioDevice> GetInputDevices()  => Enumerate(DataFlow.Capture);
    public IReadOnlyList<AudioDevice> GetOutputDevices() => Enumerate(DataFlow.Render);

    public AudioDevice? GetDefaultInput()  => GetDefault(DataFlow.Capture);

    public AudioDevice? GetDefaultOutput() => GetDefault(DataFlow.Render);

    /// <summary>
    /// The body runs on a thread-pool task until ct is cancelled; if ct is already cancelled when
    /// called, Task.Run does not start the body at all.
    /// </summary>
    public Task RunMicTestAsync(string deviceId, int durationMs, Action<float> onLevel, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            WaveInEvent?    capture  = null;
            WaveOutEvent?   playback = null;
            try
            {
                var format  = new WaveFormat(48000, 16, 1);
                int devNum  = ResolveWaveInDevice(deviceId);

                // Holds up to 2 s of captured audio between recorder and player; when it is full,
                // new samples are dropped instead of throwing.
                var loopBuf = new BufferedWaveProvider(format)
                {
                    BufferDuration      = TimeSpan.FromSeconds(2),
                    DiscardOnBufferOverflow = true
                };

                float rmsSmoothed = 0f;

                capture = new WaveInEvent { DeviceNumber = devNum, WaveFormat = format, BufferMilliseconds = 20 };
                capture.DataAvailable += (_, e) =>
                {
                    if (e.BytesRecorded == 0) return;
                    loopBuf.AddSamples(e.Buffer, 0, e.BytesRecorded);

                    // Each 16-bit sample takes two bytes, and the loop stops before a trailing odd
                    // byte. For example, a 20 ms buffer at 48 kHz is 960 samples, or 1920 bytes.
                    int frames = e.BytesRecorded / 2;
                    double sumSq = 0;
                    for (int i = 0; i < e.BytesRecorded - 1; i += 2)
                    {
                        short s = BitConverter.ToInt16(e.Buffer, i);
                        sumSq += (double)s * s;
                    }
                    // Dividing by 32768 scales the RMS to a fraction of full scale, 0 to 1.
                    float rms = frames > 0 ? (float)(Math.Sqrt(sumSq / frames) / 32768.0) : 0f;
                    // Averages half old and half new: starting from 0, a buffer with RMS 0.1 gives
                    // 0.05, which is reported as 0.3.
                    rmsSmoothed = rmsSmoothed * 0.5f + rms * 0.5f;
                    // ×6 gain on the smoothed RMS, clamped to 1
                    onLevel(Math.Min(1f, rmsSmoothed * 6f));
                };

                playback = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 3 };
                playback.Init(loopBuf);

                capture.StartRecording();
                playback.Play();

                // Capture and playback run on their own; this thread only waits, checking for
                // cancellation every 40 ms.
                while (!ct.IsCancellationRequested)
                    Thread.Sleep(40);
            }
            catch { }
            finally
            {
                // Any failure, including an unusable device, ends the test here. Stop and dispose
                // are guarded separately so that one failing does not skip the other, and the
                // final zero resets the caller's meter.
                try { capture?.StopRecording(); capture?.Dispose(); } catch { }
                try { playback?.Stop(); playback?.Dispose(); }       catch { }
                onLevel(0f);
            }
        }, ct);
    }

    /// <summary>
    /// WaveIn product names hold at most 31 characters, so a match is accepted when either name is
    /// a case-insensitive prefix of the other. The first matching index wins, and an empty ID, a
    /// lookup failure or no match gives device 0.
    /// </summary>
    private static int ResolveWaveInDevice(string wasapiDeviceId)
    {
        if (string.IsNullOrEmpty(wasapiDeviceId)) return 0;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var mmDev = enumerator.GetDevice(wasapiDeviceId);
            string target = mmDev.FriendlyName;

            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                string waveName = WaveInEvent.GetCapabilities(i).ProductName;
                if (target.StartsWith(waveName, StringComparison.OrdinalIgnoreCase) ||
                    waveName.StartsWith(target[..Math.Min(target.Length, 31)], StringComparison.OrdinalIgnoreCase))
                    return i;
            }
        }
        catch { }
        return 0;
    }

    // Returns all active devices for a given flow.
    private static IReadOnlyList<AudioDevice> Enumerate(DataFlow flow)
    {
        var list = new List<AudioDevice>();
        // If enumeration fails partway, the devices added so far are returned, possibly none.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDevice? defaultDev = null;
            // A missing default endpoint throws here; catching it separately lets the listing go
            // on with no device marked default.
            try { defaultDev = enumerator.GetDefaultAudioEndpoint(flow, Role.Communications); } catch { }

            foreach (var dev in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                list.Add(new AudioDevice
                {
                    Id           = dev.ID,
                    FriendlyName = dev.FriendlyName,
                    IsDefault    = defaultDev is not null && dev.ID == defaultDev.ID,
                    Flow         = flow          // use caller's flow, never call dev.DataFlow
                });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Returns null when there is no default Communications endpoint or the lookup fails.
    /// </summary>
    private static AudioDevice? GetDefault(DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var dev = enumerator.GetDefaultAudioEndpoint(flow, Role.Communications);
            return new AudioDevice
            {
                Id           = dev.ID,
                FriendlyName = dev.FriendlyName,
                IsDefault    = true,
                Flow         = flow  // use caller's flow
            };
        }
        catch { return null; }
    }
}
