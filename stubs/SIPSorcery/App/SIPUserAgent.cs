// Part of the SIP and RTP library replacement (see README.md): a user agent for one call at a
// time, as caller (UAC) or callee (UAS), with its media session (RFC 3261 sections 13 to 15).
using SIPSorcery.Media;
using SIPSorcery.SIP;

namespace SIPSorcery.SIP.App;

public sealed class SIPUserAgent
{
    private readonly object _gate = new();
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint? _outboundProxy;
    private readonly Func<SIPRequest, bool> _dialogHandler;
    private Action<SIPUserAgent, SIPRequest>? _onIncomingCall;
    private SIPDialogue? _dialogue;
    private VoIPMediaSession? _media;
    private ClientTransaction? _pendingInvite;
    private bool _cancelRequested;

    /// <param name="outboundProxy">Where every request of this agent goes, whatever its URI; null to use the URI's host.</param>
    /// <param name="option">Accepted for the program's call; this replacement has no behaviour for it.</param>
    /// <param name="extra">Accepted for the program's call; this replacement has no behaviour for it.</param>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool option = false, object? extra = null)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        _dialogHandler = OnDialogRequest;
    }

    /// <summary>A new INVITE on the transport while this agent holds no call; it answers 486 itself while it holds one.</summary>
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall
    {
        add
        {
            if (_onIncomingCall is null) _transport.SIPTransportRequestReceived += OnTransportRequest;
            _onIncomingCall += value;
        }
        remove
        {
            _onIncomingCall -= value;
            if (_onIncomingCall is null) _transport.SIPTransportRequestReceived -= OnTransportRequest;
        }
    }

    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action<byte, int>? OnDtmfTone;

    public bool IsCallActive { get; private set; }
    public bool IsCalling { get; private set; }
    public bool IsRinging { get; private set; }

    private Task OnTransportRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        if (request.Method != SIPMethodsEnum.INVITE || !string.IsNullOrEmpty(request.Header.To?.ToTag)) return Task.CompletedTask;
        if (IsCallActive || IsCalling)
            return _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null));
        _onIncomingCall?.Invoke(this, request);
        return Task.CompletedTask;
    }

    /// <summary>The server side of an INVITE that reached the program by any path.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest invite) => new(_transport, invite);

    /// <summary>
    /// Answers with the media session's answer to the INVITE's offer. False, with nothing sent,
    /// when the call was cancelled or the offer shares no format with the media session.
    /// </summary>
    public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession media, string[]? customHeaders)
    {
        var invite = uas.Invite;
        if (uas.IsCancelled || media.CreateAnswer(invite.Body) is not { } answer) return Task.FromResult(false);
        var ok = uas.CreateResponse(SIPResponseStatusCodesEnum.Ok, null, customHeaders);
        ok.Header.Contact = [ContactHeader(invite.URI.User)];
        ok.Header.ContentType = "application/sdp";
        ok.Body = answer;
        var remote = invite.Header.From!.Value;
        var dialogue = new SIPDialogue(invite.Header.CallId!, ok.Header.To!.Value, remote,
            invite.Header.Contact.FirstOrDefault()?.ContactURI ?? remote.URI, _outboundProxy ?? invite.RemoteSIPEndPoint!, 0);
        // The dialog takes the Call-ID before the 200 goes out, so the ACK and a BYE come here.
        _transport.AddDialog(dialogue.CallId, _dialogHandler);
        if (!uas.Accept(ok))
        {
            _transport.RemoveDialog(dialogue.CallId, _dialogHandler);
            return Task.FromResult(false);
        }
        StartCall(dialogue, media);
        return Task.FromResult(true);
    }

    /// <summary>
    /// INVITE with the media session's offer; a 401/407 is answered once with digest credentials.
    /// True once answered; false on a failure response, a cancel or no answer within the ring timeout.
    /// </summary>
    public async Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession media, int ringTimeoutSeconds)
    {
        lock (_gate)
        {
            if (IsCallActive || IsCalling) return false;
            IsCalling = true;
            _cancelRequested = false;
        }
        var uri = SIPURI.ParseSIPURI(descriptor.Uri);
        var from = NameAddr.Parse(descriptor.From ?? _transport.LocalURI(descriptor.Username ?? "anonymous").ToString());
        from.Parameters.Set("tag", SIPMessage.NewTag());
        var to = NameAddr.Parse($"<{uri}>");
        var callId = SIPMessage.NewCallId();
        var destination = _outboundProxy ?? uri.ToSIPEndPoint();
        _transport.AddDialog(callId, _dialogHandler);
        try
        {
            SIPAuthenticationHeader? credentials = null;
            for (var cseq = 1; ; cseq++)
            {
                var invite = SIPRequest.Create(SIPMethodsEnum.INVITE, uri, _transport, from, to, callId, cseq);
                invite.Header.Contact = [ContactHeader(from.URI.User)];
                invite.Header.ContentType = "application/sdp";
                invite.Body = media.CreateOffer();
                foreach (var line in descriptor.CustomHeaders) invite.Header.Add(line);
                if (credentials is not null) invite.Header.AuthenticationHeaders = [credentials];

                var transaction = _transport.SendTransaction(destination, invite);
                transaction.Provisional += response => OnProvisional(transaction, response);
                lock (_gate) _pendingInvite = transaction;
                if (_cancelRequested) SendCancel(transaction);
                var final = await transaction.WaitFinalAsync(TimeSpan.FromSeconds(ringTimeoutSeconds));
                lock (_gate) _pendingInvite = null;

                if (final is null)
                {
                    SendCancel(transaction);
                    return Fail("No answer within the ring timeout.", null);
                }
                if (credentials is null && !_cancelRequested && final.Challenge is { } challenge)
                {
                    credentials = challenge.Answer(descriptor.AuthUsername ?? descriptor.Username ?? "", descriptor.Password ?? "", SIPMethodsEnum.INVITE, uri.ToString(), 1, SIPMessage.NewTag());
                    continue;
                }
                if (final.StatusCode >= 300) return Fail($"{final.StatusCode} {final.ReasonPhrase}", final);

                var dialogue = new SIPDialogue(callId, from, final.Header.To!.Value, final.Header.Contact.FirstOrDefault()?.ContactURI ?? uri, destination, cseq);
                _transport.SendRequest(destination, dialogue.CreateRequest(SIPMethodsEnum.ACK, _transport, nextCSeq: false));
                // Answered after a cancel, or with no usable answer: the call is ended at once.
                if (_cancelRequested || !media.ApplyRemote(final.Body))
                {
                    _transport.SendTransaction(destination, dialogue.CreateRequest(SIPMethodsEnum.BYE, _transport));
                    return Fail(_cancelRequested ? "Cancelled." : "The answer has no usable audio format.", final);
                }
                StartCall(dialogue, media);
                ClientCallAnswered?.Invoke(this, final);
                return true;
            }
        }
        finally
        {
            if (!IsCallActive) _transport.RemoveDialog(callId, _dialogHandler);
        }
    }

    private void OnProvisional(ClientTransaction transaction, SIPResponse response)
    {
        if (response.StatusCode is < 180 or >= 200 || transaction != _pendingInvite) return;
        IsRinging = true;
        ClientCallRinging?.Invoke(this, response);
    }

    private bool Fail(string error, SIPResponse? response)
    {
        lock (_gate)
        {
            IsCalling = false;
            IsRinging = false;
        }
        ClientCallFailed?.Invoke(this, error, response);
        return false;
    }

    /// <summary>Cancels the pending INVITE; its 487 then fails the call.</summary>
    public void Cancel()
    {
        ClientTransaction? pending;
        lock (_gate)
        {
            _cancelRequested = true;
            pending = _pendingInvite;
        }
        if (pending is not null) SendCancel(pending);
    }

    private void SendCancel(ClientTransaction invite) =>
        _transport.SendTransaction(invite.Destination, invite.InTransaction(SIPMethodsEnum.CANCEL, invite.Request.Header.To!.Value));

    private void StartCall(SIPDialogue dialogue, VoIPMediaSession media)
    {
        lock (_gate)
        {
            _dialogue = dialogue;
            _media = media;
            IsCalling = false;
            IsRinging = false;
            IsCallActive = true;
        }
        media.DtmfReceived += RaiseDtmf;
        media.Start();
    }

    private void RaiseDtmf(byte tone, int duration) => OnDtmfTone?.Invoke(tone, duration);

    /// <summary>The ACK and a BYE of this agent's call; other requests are not this agent's.</summary>
    private bool OnDialogRequest(SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.ACK) return true;
        if (request.Method != SIPMethodsEnum.BYE) return false;
        _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
        EndCall();
        return true;
    }

    /// <summary>Sends BYE for the call that is up.</summary>
    public void Hangup()
    {
        var dialogue = _dialogue;
        if (!IsCallActive || dialogue is null) return;
        _transport.SendTransaction(dialogue.Destination, dialogue.CreateRequest(SIPMethodsEnum.BYE, _transport));
        EndCall();
    }

    /// <summary>Either side's BYE ends the call once.</summary>
    private void EndCall()
    {
        SIPDialogue? dialogue;
        lock (_gate)
        {
            dialogue = _dialogue;
            if (!IsCallActive || dialogue is null) return;
            IsCallActive = false;
            _dialogue = null;
        }
        if (_media is { } media) media.DtmfReceived -= RaiseDtmf;
        _transport.RemoveDialog(dialogue.CallId, _dialogHandler);
        OnCallHungup?.Invoke(dialogue);
    }

    /// <summary>Sends one key press as RFC 4733 events.</summary>
    public Task SendDtmf(byte tone) => IsCallActive && _media is { } media ? media.SendDtmf(tone) : Task.CompletedTask;

    /// <summary>Hangs up a call still up and stops taking incoming calls.</summary>
    public void Close()
    {
        Hangup();
        _onIncomingCall = null;
        _transport.SIPTransportRequestReceived -= OnTransportRequest;
    }

    private SIPContactHeader ContactHeader(string? user) => new(NameAddr.Parse($"<{_transport.LocalURI(user)}>"));
}
