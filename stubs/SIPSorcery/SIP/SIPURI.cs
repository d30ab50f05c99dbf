// Part of the SIP and RTP library replacement (see README.md): SIP URIs and UDP end points.
using System.Net;

namespace SIPSorcery.SIP;

/// <summary>
/// scheme:[user@]host[:port][;params][?headers]. The parts after the host are kept as written, so a
/// parsed URI prints back exactly as received (digest checks compare the printed form).
/// </summary>
public sealed class SIPURI
{
    private readonly string _scheme;
    private readonly string _host;
    private readonly string _rest;

    private SIPURI(string scheme, string? user, string host, string rest)
    {
        _scheme = scheme;
        User = user;
        _host = host;
        _rest = rest;
    }

    public string? User { get; }

    public static SIPURI ParseSIPURI(string uri)
    {
        var text = uri.Trim();
        var colon = text.IndexOf(':');
        if (colon <= 0) throw new FormatException("Not a SIP URI: " + uri);
        var scheme = text[..colon];
        var remainder = text[(colon + 1)..];
        string? user = null;
        var at = remainder.IndexOf('@');
        if (at >= 0)
        {
            user = remainder[..at];
            remainder = remainder[(at + 1)..];
        }
        var end = remainder.IndexOfAny([';', '?']);
        var host = end < 0 ? remainder : remainder[..end];
        if (host.Length == 0) throw new FormatException("SIP URI without a host: " + uri);
        return new SIPURI(scheme, user, host, end < 0 ? "" : remainder[end..]);
    }

    /// <summary>The UDP end point that the host part names; 5060 when it has no port.</summary>
    internal SIPEndPoint ToSIPEndPoint() => SIPEndPoint.ParseSIPEndPoint(_host.Contains(':') ? _host : _host + ":5060");

    internal string Host => _host.Split(':')[0];

    public override string ToString() => $"{_scheme}:{(User is null ? "" : User + "@")}{_host}{_rest}";
}

public sealed class SIPEndPoint
{
    internal SIPEndPoint(IPEndPoint endPoint)
    {
        Address = endPoint.Address;
        Port = endPoint.Port;
    }

    public IPAddress Address { get; }
    public int Port { get; }

    /// <summary>"udp:1.2.3.4:5060", or the same without the protocol.</summary>
    public static SIPEndPoint ParseSIPEndPoint(string endPoint)
    {
        var text = endPoint.Trim();
        if (text.StartsWith("udp:", StringComparison.OrdinalIgnoreCase)) text = text[4..];
        return new SIPEndPoint(IPEndPoint.Parse(text.Contains(':') ? text : text + ":5060"));
    }

    public SIPEndPoint CopyOf() => new(GetIPEndPoint());

    internal IPEndPoint GetIPEndPoint() => new(Address, Port);

    public override string ToString() => $"udp:{Address}:{Port}";
}
