// Part of the SIP and RTP library replacement (see README.md): audio formats and the source and
// sink contracts that the media session drives.
namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum
{
    PCMU,
    PCMA,
}

public enum AudioSamplingRatesEnum
{
    Rate8KHz = 8000,
}

public readonly struct AudioFormat
{
    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channels)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
    }

    public AudioCodecsEnum Codec { get; }
    /// <summary>The RTP payload type.</summary>
    public int FormatID { get; }
    public int ClockRate { get; }
    /// <summary>G.711 counts RTP time in samples, so it equals the clock rate.</summary>
    public int RtpClockRate => ClockRate;
}

public sealed class EncodedAudioFrame
{
    /// <param name="streamIndex">Accepted for the program's call; a session here has one audio stream.</param>
    /// <param name="durationMilliseconds">Accepted for the program's call; the sinks here take the length from the audio.</param>
    public EncodedAudioFrame(int streamIndex, AudioFormat audioFormat, uint durationMilliseconds, byte[] encodedAudio)
    {
        AudioFormat = audioFormat;
        EncodedAudio = encodedAudio;
    }

    public AudioFormat AudioFormat { get; }
    public byte[] EncodedAudio { get; }
}

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
public delegate void SourceErrorDelegate(string errorMessage);

public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    Task StartAudio();
    Task CloseAudio();
}

public interface IAudioSink
{
    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    void GotEncodedMediaFrame(EncodedAudioFrame frame);
    Task StartAudioSink();
    Task CloseAudioSink();
}

public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}
