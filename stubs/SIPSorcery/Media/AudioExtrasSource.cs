// Part of the SIP and RTP library replacement (see README.md): a tone source.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public enum AudioSourcesEnum
{
    SineWave,
}

public sealed class AudioSourceOptions
{
    public AudioSourcesEnum AudioSource { get; set; }
}

/// <summary>Sends a 440 Hz sine tone in 20 ms frames while started.</summary>
public sealed class AudioExtrasSource : IAudioSource
{
    private const double Frequency = 440;
    private readonly AudioEncoder _encoder;
    private readonly FramePacer _pacer;
    private long _sampleIndex;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;

    /// <summary>
    /// The options argument is ignored, so this stub always sends a sine tone, unlike SIPSorcery,
    /// which picks the source from options.AudioSource.
    /// </summary>
    public AudioExtrasSource(AudioEncoder encoder, AudioSourceOptions options)
    {
        _encoder = encoder;
        _pacer = new FramePacer(encoder, NextSamples, (duration, sample) => OnAudioSourceEncodedSample?.Invoke(duration, sample));
    }

    private short[] NextSamples(int count)
    {
        var rate = _pacer.Format.ClockRate > 0 ? _pacer.Format.ClockRate : 8000;
        var samples = new short[count];
        for (var i = 0; i < count; i++, _sampleIndex++)
            samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * Frequency * _sampleIndex / rate));
        return samples;
    }

    public List<AudioFormat> GetAudioSourceFormats() => _encoder.SupportedFormats;
    public void SetAudioSourceFormat(AudioFormat audioFormat) => _pacer.Format = audioFormat;

    public Task StartAudio() => _pacer.Start();
    public Task CloseAudio() => _pacer.Stop();
}
