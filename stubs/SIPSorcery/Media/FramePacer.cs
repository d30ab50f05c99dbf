// Part of the SIP and RTP library replacement (see README.md): sends a source's samples as encoded
// 20 ms frames while started.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

internal sealed class FramePacer(AudioEncoder encoder, Func<int, short[]> nextSamples, Action<uint, byte[]> emit)
{
    private CancellationTokenSource? _running;

    public AudioFormat Format { get; set; }
    public bool Paused { get; set; }

    public Task Start()
    {
        if (_running is null)
        {
            _running = new CancellationTokenSource();
            _ = RunAsync(_running.Token);
        }
        return Task.CompletedTask;
    }

    public Task Stop()
    {
        _running?.Cancel();
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                if (Paused) continue;
                // A format that was never set has clock rate 0; G.711's 8000 Hz is meant then.
                var samples = nextSamples((Format.ClockRate > 0 ? Format.ClockRate : 8000) / 50);
                emit((uint)samples.Length, encoder.EncodeAudio(samples, Format));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
