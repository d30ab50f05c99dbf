// Part of the SIP and RTP library replacement (see README.md): one RTP audio stream (RFC 3550)
// with its SDP offer and answer (RFC 3264) and RFC 4733 telephone events.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    public IPAddress? BindAddress { get; set; }
    public PortRange? RtpPortRange { get; set; }
}

public sealed class VoIPMediaSession
{
    private const int TelephoneEventPayloadType = 101;
    private const int SamplesPer20Ms = 160;

    private readonly object _gate = new();
    private readonly Socket _socket;
    private readonly IPAddress _address;
    private readonly IAudioSource? _source;
    private readonly IAudioSink? _sink;
    private readonly List<AudioFormat> _formats;
    private readonly long _sessionId = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly uint _ssrc = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
    private ushort _sequence = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp = (uint)Random.Shared.Next();
    private AudioFormat? _format;
    private int? _telephoneEvent = TelephoneEventPayloadType;
    private IPEndPoint? _remote;
    private string _remoteDirection = "sendrecv";
    private int _version = 1;
    private string? _described;
    private uint? _lastEventTimestamp;
    private bool _started;
    private bool _closed;

    /// <summary>Binds the RTP socket: the first free even port of the range, or any port without one.</summary>
    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        _source = config.MediaEndPoint?.AudioSource;
        _sink = config.MediaEndPoint?.AudioSink;
        _address = config.BindAddress ?? IPAddress.Any;
        _socket = Bind(_address, config.RtpPortRange);
        // The formats that both the source and the sink support; the one alone when the other is missing.
        var sourceFormats = _source?.GetAudioSourceFormats();
        var sinkFormats = _sink?.GetAudioSinkFormats();
        _formats = (sourceFormats ?? sinkFormats ?? [])
            .Where(f => sinkFormats is null || sourceFormats is null || sinkFormats.Any(s => s.Codec == f.Codec))
            .DistinctBy(f => f.Codec)
            .OrderBy(f => f.Codec)
            .ToList();
    }

    internal event Action<byte, int>? DtmfReceived;

    private static Socket Bind(IPAddress address, PortRange? range)
    {
        foreach (var port in range?.EvenPorts() ?? [0])
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(new IPEndPoint(address, port));
                return socket;
            }
            catch (SocketException)
            {
                socket.Dispose();
            }
        }
        throw new SocketException((int)SocketError.AddressAlreadyInUse);
    }

    private int LocalPort => ((IPEndPoint)_socket.LocalEndPoint!).Port;

    internal string CreateOffer() => Describe(_formats, TelephoneEventPayloadType, "sendrecv");

    /// <summary>Takes the first offered format this session has; null when there is none.</summary>
    internal string? CreateAnswer(string? offer)
    {
        if (!ApplyRemote(offer)) return null;
        // The answer mirrors the offer's direction (RFC 3264 6.1).
        return Describe([_format!.Value], _telephoneEvent, _remoteDirection switch { "sendonly" => "recvonly", "recvonly" => "sendonly", var same => same });
    }

    /// <summary>A party on hold (sendonly, inactive, or the older c=0.0.0.0) takes no RTP.</summary>
    private bool RemoteReceives => _remoteDirection is "sendrecv" or "recvonly" && !_remote!.Address.Equals(IPAddress.Any);

    /// <summary>This side's description; one that differs from the last takes the next version (RFC 3264 8).</summary>
    private string Describe(IEnumerable<AudioFormat> formats, int? telephoneEvent, string direction)
    {
        lock (_gate)
        {
            var sdp = SdpDescription.Write(_address, _sessionId, _version, LocalPort, formats, telephoneEvent, direction);
            if (_described is not null && sdp != _described)
                sdp = SdpDescription.Write(_address, _sessionId, ++_version, LocalPort, formats, telephoneEvent, direction);
            return _described = sdp;
        }
    }

    /// <summary>Takes the other party's (offer or answer) first format that this session has, and where it wants its RTP.</summary>
    internal bool ApplyRemote(string? sdp)
    {
        var remote = SdpDescription.Parse(sdp);
        if (remote is null) return false;
        foreach (var (payloadType, name) in remote.Payloads)
        {
            if (_formats.FirstOrDefault(f => f.Codec.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)) is not { ClockRate: > 0 } format) continue;
            var next = new AudioFormat(format.Codec, payloadType, format.ClockRate, 1);
            bool changed;
            lock (_gate)
            {
                changed = _started && (_format?.Codec != next.Codec || _format?.FormatID != next.FormatID);
                _format = next;
                _remote = remote.AudioEndPoint;
                _telephoneEvent = remote.Payloads
                    .Where(p => p.Name.Equals("telephone-event", StringComparison.OrdinalIgnoreCase))
                    .Select(p => (int?)p.PayloadType).FirstOrDefault();
                _remoteDirection = remote.Direction;
            }
            // A new format in a call that is up (a re-INVITE or UPDATE) goes to the source and sink at once.
            if (changed)
            {
                _source?.SetAudioSourceFormat(next);
                _sink?.SetAudioSinkFormat(next);
            }
            return true;
        }
        return false;
    }

    /// <summary>Once the call is up: the agreed format to the source and sink, then audio both ways.</summary>
    internal void Start()
    {
        AudioFormat format;
        lock (_gate)
        {
            if (_started || _closed || _format is null) return;
            _started = true;
            format = _format.Value;
        }
        if (_source is not null)
        {
            _source.SetAudioSourceFormat(format);
            _source.OnAudioSourceEncodedSample += SendAudio;
            _ = _source.StartAudio();
        }
        if (_sink is not null)
        {
            _sink.SetAudioSinkFormat(format);
            _ = _sink.StartAudioSink();
        }
        _ = UdpReceiveLoop.RunAsync(_socket, (data, length, _) => OnRtp(data, length));
    }

    private void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        lock (_gate)
        {
            if (_closed || _remote is null || _format is null || !RemoteReceives) return;
            Send(RtpPacket.Write(_format.Value.FormatID, false, _sequence++, _timestamp, _ssrc, sample));
            _timestamp += durationRtpUnits;
        }
    }

    /// <summary>One key press as RFC 4733 events: 100 ms of tone in 20 ms packets, then the end packet three times.</summary>
    internal async Task SendDtmf(byte tone)
    {
        int payloadType;
        uint timestamp;
        lock (_gate)
        {
            if (!_started || _closed || _telephoneEvent is null) return;
            payloadType = _telephoneEvent.Value;
            timestamp = _timestamp;
        }
        for (var step = 1; step <= 5; step++)
        {
            SendEvent(payloadType, tone, timestamp, step * SamplesPer20Ms, step == 1, false);
            await Task.Delay(20);
        }
        for (var i = 0; i < 3; i++) SendEvent(payloadType, tone, timestamp, 5 * SamplesPer20Ms, false, true);
    }

    private void SendEvent(int payloadType, byte tone, uint timestamp, int duration, bool marker, bool end)
    {
        // Event, E bit with volume 10 (-10 dBm0), duration in RTP units.
        byte[] payload = [tone, (byte)((end ? 0x80 : 0) | 10), (byte)(duration >> 8), (byte)duration];
        lock (_gate)
        {
            if (!_closed && _remote is not null && RemoteReceives) Send(RtpPacket.Write(payloadType, marker, _sequence++, timestamp, _ssrc, payload));
        }
    }

    private void Send(byte[] packet)
    {
        try
        {
            _socket.SendTo(packet, _remote!);
        }
        catch (SocketException)
        {
            // A lost RTP packet is not an error for the call.
        }
    }

    private void OnRtp(byte[] data, int length)
    {
        if (RtpPacket.Parse(data, length) is not { } packet) return;
        AudioFormat format;
        lock (_gate) format = _format!.Value;
        try
        {
            if (packet.PayloadType == _telephoneEvent) OnTelephoneEvent(packet);
            else if (packet.PayloadType == format.FormatID)
                _sink?.GotEncodedMediaFrame(new EncodedAudioFrame(0, format, (uint)(packet.Payload.Length * 1000 / format.ClockRate), packet.Payload));
        }
        catch (Exception)
        {
            // A sink's fault drops that packet only.
        }
    }

    /// <summary>A key press is reported once, at its first end packet (the end packet is repeated).</summary>
    private void OnTelephoneEvent(RtpPacket packet)
    {
        if (packet.Payload.Length < 4 || (packet.Payload[1] & 0x80) == 0) return;
        lock (_gate)
        {
            if (_lastEventTimestamp == packet.Timestamp) return;
            _lastEventTimestamp = packet.Timestamp;
        }
        DtmfReceived?.Invoke(packet.Payload[0], (packet.Payload[2] << 8) | packet.Payload[3]);
    }

    /// <param name="reason">Accepted for the program's call; nothing records it.</param>
    public void Close(string reason)
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
        }
        if (_source is not null)
        {
            _source.OnAudioSourceEncodedSample -= SendAudio;
            _ = _source.CloseAudio();
        }
        _ = _sink?.CloseAudioSink();
        _socket.Dispose();
    }
}
