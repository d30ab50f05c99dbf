using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaPbx;

/// <summary>
/// Custom AudioSink that pans a mono RTP stream to a single stereo speaker.
/// - Left  = audio only plays through the left  speaker (right channel silent)
/// - Right = audio only plays through the right speaker (left  channel silent)
/// This is NOT simultaneous stereo — it routes the whole call to one speaker so
/// the two extension slots are physically separated by ear.
///
/// It sends the mono decoded samples through NAudio's WaveOutEvent with a stereo WaveFormat.
/// Left  expands  s → [s, 0]
/// Right expands  s → [0, s]
/// </summary>
public sealed class PannedAudioSink : IAudioSink
{
    private readonly AudioEncoder _decoder = new(false, false);
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _waveProvider;
    private AudioFormat _format;
    private bool _closed;

    /// <summary>
    /// Fires when audio output is initialised and playback begins.
    /// </summary>
    public event Action? OnPlaybackStarted;

    public event SourceErrorDelegate? OnAudioSinkError;

    public PannedAudioSink(AudioPan initialPan)
    {
        Pan = initialPan;
    }

    /// <summary>
    /// Current pan. Settable while playback is running.
    /// </summary>
    public AudioPan Pan { get; set; }

    // ---------------------------------------------------------------
    // IAudioSink implementation
    // ---------------------------------------------------------------

    public List<AudioFormat> GetAudioSinkFormats() => _decoder.SupportedFormats;

    public void SetAudioSinkFormat(AudioFormat audioFormat) => _format = audioFormat;

    public void RestrictFormats(Func<AudioFormat, bool> filter) { }

    /// <summary>
    /// Called when RTP audio arrives for a known stream.
    /// </summary>
    public void GotAudioRtp(
        System.Net.IPEndPoint remoteEndPoint,
        uint ssrc, uint seqnum, uint timestamp,
        int payloadID, bool marker,
        byte[] payload)
    {
        PlayEncodedAudio(payload, _format);
    }

    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        PlayEncodedAudio(frame.EncodedAudio, frame.AudioFormat);
    }

    private void PlayEncodedAudio(byte[] payload, AudioFormat format)
    {
        // Each frame's format replaces the stored one for decoding. The output sample rate stays
        // as it was when the device was first opened.
        _format = format;

        if (_waveProvider is null)
        {
            // After CloseAudioSink, late frames are dropped here rather than reopening the output
            // device.
            if (_closed) return;
            InitializeWaveOut();
        }

        short[] monoSamples;
        try
        {
            monoSamples = _decoder.DecodeAudio(payload, _format);
        }
        catch
        {
            // A frame that fails to decode is skipped without raising OnAudioSinkError.
            return;
        }

        // Any pan value other than Left or Right plays the call at full level on both speakers.
        var (leftScale, rightScale) = Pan switch
        {
            AudioPan.Left => (1.0f, 0.0f),
            AudioPan.Right => (0.0f, 1.0f),
            _ => (1.0f, 1.0f),
        };

        // Each mono sample becomes four bytes, as 16-bit little-endian left then right. For
        // example, 160 samples make 640 bytes.
        var stereo = new byte[monoSamples.Length * 4];
        for (int i = 0; i < monoSamples.Length; i++)
        {
            // The scales are exactly 1 or 0, so the product always fits back into a short.
            var left = (short)(monoSamples[i] * leftScale);
            var right = (short)(monoSamples[i] * rightScale);
            int offset = i * 4;
            stereo[offset]     = (byte)(left  & 0xff);
            stereo[offset + 1] = (byte)((left >> 8) & 0xff);
            stereo[offset + 2] = (byte)(right & 0xff);
            stereo[offset + 3] = (byte)((right >> 8) & 0xff);
        }

        // Read once: CloseAudioSink on another thread can null it after the check above.
        _waveProvider?.AddSamples(stereo, 0, stereo.Length);
    }

    public Task StartAudioSink()
    {
        if (_waveProvider is null) InitializeWaveOut();
        return Task.CompletedTask;
    }

    private void InitializeWaveOut()
    {
        // A format that was never set has ClockRate 0, so the output falls back to 8000 Hz.
        int sampleRate = _format.ClockRate > 0 ? _format.ClockRate : 8000;
        _waveProvider  = new BufferedWaveProvider(
            new WaveFormat(sampleRate, 16, 2)) { DiscardOnBufferOverflow = true };
        _waveOut = new WaveOutEvent();
        _waveOut.Init(_waveProvider);
        _waveOut.Play();
        OnPlaybackStarted?.Invoke();
    }

    public Task CloseAudioSink()
    {
        // This is set first so that frames arriving during shutdown cannot start playback again.
        _closed = true;
        _waveOut?.Stop();
        _waveOut?.Dispose();
        _waveOut = null;
        _waveProvider = null;
        return Task.CompletedTask;
    }

    public Task PauseAudioSink()  { _waveOut?.Pause(); return Task.CompletedTask; }
    public Task ResumeAudioSink() { _waveOut?.Play();  return Task.CompletedTask; }
}
