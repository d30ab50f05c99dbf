// Part of the SIP and RTP library replacement (see README.md). A plain stand-in for the Windows
// sound device: a device is not rebuilt here, so this "microphone" sends silence in 20 ms frames of
// the chosen format while started. The speakers are the program's own PannedAudioSink.
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public sealed class WindowsAudioEndPoint : IAudioSource
{
    private readonly FramePacer _pacer;
    private List<AudioFormat> _formats;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    /// <summary>A silent stand-in has no device that could fail, so this is never raised.</summary>
    public event SourceErrorDelegate? OnAudioSourceError { add { } remove { } }

    /// <param name="outputDeviceIndex">Accepted for the program's call; the stand-in has no devices.</param>
    /// <param name="inputDeviceIndex">Accepted for the program's call; the stand-in has no devices.</param>
    /// <param name="disableSource">Accepted for the program's call; the stand-in is always a source.</param>
    /// <param name="disableSink">Accepted for the program's call; the stand-in is never a sink.</param>
    public WindowsAudioEndPoint(AudioEncoder encoder, int outputDeviceIndex, int inputDeviceIndex, bool disableSource, bool disableSink)
    {
        _formats = encoder.SupportedFormats;
        _pacer = new FramePacer(encoder, count => new short[count], (duration, sample) => OnAudioSourceEncodedSample?.Invoke(duration, sample));
    }

    public List<AudioFormat> GetAudioSourceFormats() => _formats;
    public void SetAudioSourceFormat(AudioFormat audioFormat) => _pacer.Format = audioFormat;
    public void RestrictFormats(Func<AudioFormat, bool> filter) => _formats = _formats.Where(filter).ToList();

    public Task StartAudio() => _pacer.Start();
    public Task CloseAudio() => _pacer.Stop();

    public Task PauseAudio()
    {
        _pacer.Paused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        _pacer.Paused = false;
        return Task.CompletedTask;
    }

    public bool IsAudioSourcePaused() => _pacer.Paused;
}
