// Part of the SIP and RTP library replacement (see README.md): RTP port ranges.
namespace SIPSorcery.Sys;

/// <summary>RTP ports start..end; the media session binds the first free even port in it.</summary>
public sealed class PortRange
{
    private readonly int _start;
    private readonly int _end;

    /// <param name="shuffle">Accepted for the program's call; ports are always tried in order here.</param>
    public PortRange(int start, int end, bool shuffle)
    {
        _start = start;
        _end = end;
    }

    internal IEnumerable<int> EvenPorts()
    {
        for (var port = _start % 2 == 0 ? _start : _start + 1; port <= _end; port += 2)
            yield return port;
    }
}
