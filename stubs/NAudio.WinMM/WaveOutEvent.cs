// Stand-in for NAudio.WinMM's WaveOutEvent, used only by the tests and compiled beside the
// NAudio.Core 3.3.0 package. The real one plays on the Windows speakers through winmm.dll, which
// no test machine has. This one plays nowhere: while playing, a background thread reads its
// provider in 20 ms chunks at about real-time pace and discards the bytes, so a
// BufferedWaveProvider is drained as the speakers would drain it and never fills.
using System;
using System.Threading;

namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private readonly object _gate = new();
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile bool _playing, _disposed;

    public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

    public void Play()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_provider is null) throw new InvalidOperationException("Must call Init first");
            _playing = true;
            if (_thread is not null) return;
            _thread = new Thread(Drain) { IsBackground = true, Name = "WaveOutEvent stand-in" };
            _thread.Start();
        }
    }

    public void Pause() => _playing = false;
    public void Stop() => _playing = false;
    public void Dispose() { _playing = false; _disposed = true; }

    private void Drain()
    {
        for (; !_disposed; Thread.Sleep(20))
        {
            if (!_playing || _provider is not { } provider) continue;
            var format = provider.WaveFormat;
            provider.Read(new byte[Math.Max(format.AverageBytesPerSecond / 50 / format.BlockAlign, 1) * format.BlockAlign]);
        }
    }
}
