// Part of the SIP and RTP library replacement (see README.md): the server side of an incoming
// INVITE until it is answered, refused or cancelled (RFC 3261 sections 13.3 and 9.2).
using SIPSorcery.SIP;

namespace SIPSorcery.SIP.App;

public interface ISIPServerUserAgent
{
    bool IsCancelled { get; }
    bool IsUASAnswered { get; }
}

public sealed class SIPServerUserAgent : ISIPServerUserAgent
{
    private readonly object _gate = new();
    private readonly SIPTransport _transport;
    private readonly string _localTag = SIPMessage.NewTag();
    private readonly Func<SIPRequest, bool> _requestHandler;
    private bool _final;

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        _transport = transport;
        Invite = invite;
        _requestHandler = OnRequest;
        transport.AddDialog(invite.Header.CallId!, _requestHandler);
    }

    internal SIPRequest Invite { get; }

    public event Action<ISIPServerUserAgent, SIPRequest>? CallCancelled;

    public bool IsCancelled { get; private set; }
    public bool IsUASAnswered { get; private set; }

    /// <summary>A CANCEL gets 200 and the INVITE 487; the ACK for a final response ends here.</summary>
    private bool OnRequest(SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.ACK) return true;
        if (request.Method != SIPMethodsEnum.CANCEL) return false;
        _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
        if (!TryFinish()) return true;
        IsCancelled = true;
        _ = _transport.SendResponseAsync(CreateResponse(SIPResponseStatusCodesEnum.RequestTerminated, null, null));
        CallCancelled?.Invoke(this, request);
        return true;
    }

    /// <summary>A provisional response (the status is expected to be 1xx).</summary>
    public void Progress(SIPResponseStatusCodesEnum status, string? reason = null, string[]? customHeaders = null,
        string? contentType = null, string? body = null)
    {
        lock (_gate)
        {
            if (_final) return;
        }
        var response = CreateResponse(status, reason, customHeaders);
        response.Header.ContentType = contentType;
        response.Body = body;
        _ = _transport.SendResponseAsync(response);
    }

    /// <summary>A final error response; nothing when the call already had its final response.</summary>
    public void Reject(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders = null)
    {
        if (!TryFinish()) return;
        _ = _transport.SendResponseAsync(CreateResponse(status, reason, customHeaders));
    }

    /// <summary>Sends the 2xx that SIPUserAgent.Answer built; false when the call already had its final response.</summary>
    internal bool Accept(SIPResponse ok)
    {
        if (!TryFinish()) return false;
        IsUASAnswered = true;
        _ = _transport.SendResponseAsync(ok);
        return true;
    }

    /// <summary>A response to the INVITE with this side's To tag and the custom "Name: value" headers.</summary>
    internal SIPResponse CreateResponse(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders)
    {
        var response = SIPResponse.GetResponse(Invite, status, reason);
        response.Header.To!.ToTag = _localTag;
        foreach (var line in customHeaders ?? []) response.Header.Add(line);
        return response;
    }

    private bool TryFinish()
    {
        lock (_gate)
        {
            if (_final) return false;
            _final = true;
        }
        _transport.RemoveDialog(Invite.Header.CallId!, _requestHandler);
        return true;
    }
}
