// Part of the SIP and RTP library replacement (see README.md): SIP over UDP (RFC 3261 sections 17
// and 18), with the transaction matching that the program's user agents rely on.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SIPSorcery.Net;

namespace SIPSorcery.SIP;

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

/// <summary>One UDP socket, bound when created, so a port in use fails at once.</summary>
public sealed class SIPUDPChannel
{
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public SIPUDPChannel(IPAddress address, int port)
    {
        try
        {
            _socket.Bind(new IPEndPoint(address, port));
        }
        catch
        {
            _socket.Dispose();
            throw;
        }
        LocalSIPEndPoint = new SIPEndPoint((IPEndPoint)_socket.LocalEndPoint!);
    }

    internal SIPEndPoint LocalSIPEndPoint { get; }

    internal Task ReceiveAsync(Action<byte[], int, IPEndPoint> onReceive) => UdpReceiveLoop.RunAsync(_socket, onReceive);

    internal void Send(string message, SIPEndPoint destination) =>
        _socket.SendTo(Encoding.UTF8.GetBytes(message), destination.GetIPEndPoint());

    internal void Close() => _socket.Dispose();
}

public sealed class SIPTransport
{
    private static readonly TimeSpan ServerTransactionLifetime = TimeSpan.FromSeconds(64);
    private static readonly TimeSpan ClientTransactionLifetime = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly Dictionary<string, (SIPResponse? Last, DateTime Expires)> _serverTransactions = [];
    private readonly Dictionary<string, ClientTransaction> _clientTransactions = [];
    private readonly Dictionary<string, Func<SIPRequest, bool>> _dialogs = [];
    private SIPUDPChannel? _channel;

    /// <summary>Requests that no transaction or dialog takes; every handler sees each one.</summary>
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
    /// <summary>Raised before each request is written; what a handler changes goes out.</summary>
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    /// <summary>Raised before each response is written; what a handler changes goes out.</summary>
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;

    internal SIPEndPoint LocalSIPEndPoint => _channel?.LocalSIPEndPoint ?? throw new InvalidOperationException("No SIP channel.");

    /// <summary>sip:[user@]address:port of this transport's channel.</summary>
    internal SIPURI LocalURI(string? user) =>
        SIPURI.ParseSIPURI($"sip:{(user is null ? "" : user + "@")}{LocalSIPEndPoint.Address}:{LocalSIPEndPoint.Port}");

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        _channel = channel;
        _ = channel.ReceiveAsync(Receive);
    }

    /// <summary>Sends to the address and port the request came from, and remembers it for retransmissions.</summary>
    public Task SendResponseAsync(SIPResponse response)
    {
        var destination = response.RemoteSIPEndPoint ?? throw new InvalidOperationException("The response has no request source.");
        SIPResponseOutTraceEvent?.Invoke(LocalSIPEndPoint, destination, response);
        lock (_gate) _serverTransactions[Key(response.Header, response.Header.CSeqMethod)] = (response, DateTime.UtcNow + ServerTransactionLifetime);
        _channel!.Send(response.ToString(), destination);
        return Task.CompletedTask;
    }

    public void Shutdown()
    {
        _channel?.Close();
        ClientTransaction[] pending;
        lock (_gate)
        {
            pending = _clientTransactions.Values.ToArray();
            _clientTransactions.Clear();
            _dialogs.Clear();
        }
        foreach (var transaction in pending) transaction.Abort();
    }

    internal void SendRequest(SIPEndPoint destination, SIPRequest request)
    {
        SIPRequestOutTraceEvent?.Invoke(LocalSIPEndPoint, destination, request);
        _channel!.Send(request.ToString(), destination);
    }

    /// <summary>Sends a request whose responses come back to the returned transaction.</summary>
    internal ClientTransaction SendTransaction(SIPEndPoint destination, SIPRequest request)
    {
        var transaction = new ClientTransaction(this, destination, request);
        lock (_gate)
        {
            foreach (var old in _clientTransactions.Where(p => p.Value.Created + ClientTransactionLifetime < DateTime.UtcNow).ToArray())
                _clientTransactions.Remove(old.Key);
            _clientTransactions[Key(request.Header, request.Method)] = transaction;
        }
        SendRequest(destination, request);
        return transaction;
    }

    /// <summary>Requests of this Call-ID (ACK, BYE, CANCEL, re-INVITE) go to the handler while it is added.</summary>
    internal void AddDialog(string callId, Func<SIPRequest, bool> handler)
    {
        lock (_gate) _dialogs[callId] = handler;
    }

    internal void RemoveDialog(string callId, Func<SIPRequest, bool> handler)
    {
        lock (_gate)
        {
            if (_dialogs.TryGetValue(callId, out var current) && current == handler) _dialogs.Remove(callId);
        }
    }

    private static string Key(SIPHeader header, SIPMethodsEnum method) =>
        (header.Vias.TopViaHeader.Branch ?? header.CallId + " " + header.CSeq) + " " + method;

    private void Receive(byte[] data, int length, IPEndPoint from)
    {
        object message;
        try
        {
            message = SIPMessage.Parse(data, length);
        }
        catch (Exception)
        {
            return;
        }

        var remote = new SIPEndPoint(from);
        try
        {
            if (message is SIPResponse response)
            {
                ClientTransaction? transaction;
                lock (_gate) _clientTransactions.TryGetValue(Key(response.Header, response.Header.CSeqMethod), out transaction);
                transaction?.OnResponse(response);
                return;
            }

            var request = (SIPRequest)message;
            request.RemoteSIPEndPoint = remote;
            if (request.Method != SIPMethodsEnum.ACK && IsRetransmission(request, out var last))
            {
                if (last is not null) _channel!.Send(last.ToString(), remote);
                return;
            }

            Func<SIPRequest, bool>? dialog;
            lock (_gate) _dialogs.TryGetValue(request.Header.CallId!, out dialog);
            if (dialog?.Invoke(request) == true) return;

            foreach (var handler in SIPTransportRequestReceived?.GetInvocationList().Cast<SIPTransportRequestAsyncDelegate>() ?? [])
                _ = Observe(handler, remote, request);
        }
        catch (Exception)
        {
            // A fault in one message's handling must not stop the receive loop.
        }
    }

    private bool IsRetransmission(SIPRequest request, out SIPResponse? last)
    {
        var key = Key(request.Header, request.Method);
        lock (_gate)
        {
            foreach (var old in _serverTransactions.Where(p => p.Value.Expires < DateTime.UtcNow).ToArray())
                _serverTransactions.Remove(old.Key);
            if (_serverTransactions.TryGetValue(key, out var entry))
            {
                last = entry.Last;
                return true;
            }
            _serverTransactions[key] = (null, DateTime.UtcNow + ServerTransactionLifetime);
            last = null;
            return false;
        }
    }

    private async Task Observe(SIPTransportRequestAsyncDelegate handler, SIPEndPoint remote, SIPRequest request)
    {
        try
        {
            await handler(LocalSIPEndPoint, remote, request);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>A request sent and the responses that come back for it (matched by Via branch and CSeq method).</summary>
internal sealed class ClientTransaction(SIPTransport transport, SIPEndPoint destination, SIPRequest request)
{
    /// <summary>RFC 3261 timer B/F: no final response in 32 s is a timeout.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(32);

    private readonly TaskCompletionSource<SIPResponse?> _final = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SIPRequest Request { get; } = request;
    public SIPEndPoint Destination { get; } = destination;
    public DateTime Created { get; } = DateTime.UtcNow;

    public event Action<SIPResponse>? Provisional;

    /// <summary>The final response, or null when none came within the timeout.</summary>
    public async Task<SIPResponse?> WaitFinalAsync(TimeSpan timeout)
    {
        try
        {
            return await _final.Task.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public void OnResponse(SIPResponse response)
    {
        if (response.StatusCode < 200)
        {
            if (!_final.Task.IsCompleted) Provisional?.Invoke(response);
            return;
        }
        // RFC 3261 17.1.1.3: the INVITE transaction itself acknowledges a non-2xx final response.
        if (Request.Method == SIPMethodsEnum.INVITE && response.StatusCode >= 300)
            transport.SendRequest(Destination, InTransaction(SIPMethodsEnum.ACK, response.Header.To!.Value));
        _final.TrySetResult(response);
    }

    /// <summary>
    /// A CANCEL or a non-2xx ACK: the request's URI, From, Call-ID, CSeq number and Via branch
    /// (RFC 3261 9.1 and 17.1.1.3), with the given To.
    /// </summary>
    public SIPRequest InTransaction(SIPMethodsEnum method, NameAddr to)
    {
        var request = SIPRequest.Create(method, Request.URI, transport, Request.Header.From!.Value, to, Request.Header.CallId!, Request.Header.CSeq);
        request.Header.Vias.Via[0] = Request.Header.Vias.TopViaHeader.CopyOf();
        return request;
    }

    public void Abort() => _final.TrySetResult(null);
}
