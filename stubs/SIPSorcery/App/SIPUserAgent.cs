// Part of the SIP and RTP library replacement (see README.md): a user agent for one call at a
// time, as caller (UAC) or callee (UAS), with its media session (RFC 3261 sections 13 to 15) and
// its session timer (RFC 4028).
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
    private SIPContactHeader? _contact;
    private string? _localSdp;
    private (string User, string Password)? _credentials;
    private CancellationTokenSource? _refreshes;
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
        _credentials = null;
        StartCall(dialogue, media, ok, "uas", ok.Header.Contact[0], ok.Body);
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
        var user = descriptor.AuthUsername ?? descriptor.Username ?? "";
        var password = descriptor.Password ?? "";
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
                    credentials = challenge.Answer(user, password, SIPMethodsEnum.INVITE, uri.ToString(), 1, SIPMessage.NewTag());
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
                _credentials = (user, password);
                StartCall(dialogue, media, final, "uac", invite.Header.Contact[0], invite.Body);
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

    /// <param name="established">The 2xx that set up the call: the one received as caller, or the one sent as callee.</param>
    /// <param name="role">This side's role in the first INVITE, uac or uas.</param>
    /// <param name="contact">This side's Contact in the call.</param>
    /// <param name="localSdp">This side's description as it went out.</param>
    private void StartCall(SIPDialogue dialogue, VoIPMediaSession media, SIPResponse established, string role, SIPContactHeader contact, string? localSdp)
    {
        var interval = RefreshInterval(established.Header, role);
        var refreshes = interval is null ? null : new CancellationTokenSource();
        lock (_gate)
        {
            _dialogue = dialogue;
            _media = media;
            _refreshes = refreshes;
            _contact = contact;
            _localSdp = localSdp;
            IsCalling = false;
            IsRinging = false;
            IsCallActive = true;
        }
        media.DtmfReceived += RaiseDtmf;
        media.Start();
        if (interval is { } seconds) _ = RefreshAsync(dialogue, media, seconds, refreshes!.Token);
    }

    /// <summary>The Session-Expires line of a message, in full or compact ("x:") form; null without one.</summary>
    private static string? SessionExpires(SIPHeader header) => header.UnknownHeaders.FirstOrDefault(line =>
        line.Split(':')[0].Trim() is var name && (name.Equals("Session-Expires", StringComparison.OrdinalIgnoreCase) || name.Equals("x", StringComparison.OrdinalIgnoreCase)));

    /// <summary>The session interval in seconds when the refresher it names is the given role; null otherwise.</summary>
    private static int? RefreshInterval(SIPHeader header, string role)
    {
        if (SessionExpires(header) is not { } line) return null;
        var value = line[(line.IndexOf(':') + 1)..];
        var semi = value.IndexOf(';');
        var refresher = SIPParameters.Parse(semi < 0 ? "" : value[semi..]).Get("refresher");
        return int.TryParse(semi < 0 ? value : value[..semi], out var seconds) && seconds > 0
            && role.Equals(refresher, StringComparison.OrdinalIgnoreCase) ? seconds : null;
    }

    /// <summary>As the refresher, a re-INVITE every half interval until the call ends; a failed refresh hangs up.</summary>
    private async Task RefreshAsync(SIPDialogue dialogue, VoIPMediaSession media, int seconds, CancellationToken stop)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds / 2.0), stop);
                if (!await Refresh(dialogue, media, seconds) && !stop.IsCancellationRequested)
                {
                    Hangup();
                    return;
                }
            }
        }
        catch (Exception)
        {
            // The call ended, or its transport closed, while a refresh waited.
        }
    }

    /// <summary>
    /// One re-INVITE with this side's last description; a 401/407 is answered once with the call's
    /// credentials. False on 408, 481 or no answer (RFC 3261 14.1), which end the call.
    /// </summary>
    private async Task<bool> Refresh(SIPDialogue dialogue, VoIPMediaSession media, int seconds)
    {
        SIPAuthenticationHeader? credentials = null;
        while (true)
        {
            var invite = dialogue.CreateRequest(SIPMethodsEnum.INVITE, _transport);
            invite.Header.Contact = [_contact!.CopyOf()];
            invite.Header.Supported = "timer";
            invite.Header.Add($"Session-Expires: {seconds};refresher=uac");
            invite.Header.ContentType = "application/sdp";
            invite.Body = _localSdp;
            if (credentials is not null) invite.Header.AuthenticationHeaders = [credentials];
            var final = await _transport.SendTransaction(dialogue.Destination, invite).WaitFinalAsync(ClientTransaction.Timeout);
            if (final is null || final.StatusCode is 408 or 481) return false;
            if (credentials is null && _credentials is { } call && final.Challenge is { } challenge)
            {
                credentials = challenge.Answer(call.User, call.Password, SIPMethodsEnum.INVITE, invite.URI.ToString(), 1, SIPMessage.NewTag());
                continue;
            }
            if (final.StatusCode < 300)
            {
                _transport.SendRequest(dialogue.Destination, dialogue.CreateRequest(SIPMethodsEnum.ACK, _transport, nextCSeq: false));
                media.ApplyRemote(final.Body);
            }
            return true;
        }
    }

    private void RaiseDtmf(byte tone, int duration) => OnDtmfTone?.Invoke(tone, duration);

    /// <summary>The ACK, a re-INVITE or UPDATE and a BYE of this agent's call; other requests are not this agent's.</summary>
    private bool OnDialogRequest(SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.ACK)
        {
            // The answer to the description that a 200 to a re-INVITE without SDP offered.
            if (request.Body is not null) _media?.ApplyRemote(request.Body);
            return true;
        }
        if (request.Method is SIPMethodsEnum.INVITE or SIPMethodsEnum.UPDATE && IsCallActive && _media is { } media)
        {
            AnswerInDialog(request, media);
            return true;
        }
        if (request.Method != SIPMethodsEnum.BYE) return false;
        _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
        EndCall();
        return true;
    }

    /// <summary>
    /// 200 with the answer to an offer, with this side's description to a re-INVITE without one, or
    /// with no body to an UPDATE without one; 488 when the offer shares no format, and the call
    /// stays as it was. A Session-Expires is echoed, as a timer-supporting UAS does (RFC 4028 9).
    /// </summary>
    private void AnswerInDialog(SIPRequest request, VoIPMediaSession media)
    {
        var body = request.Body is not null ? media.CreateAnswer(request.Body) : request.Method == SIPMethodsEnum.INVITE ? _localSdp : null;
        if (request.Body is not null && body is null)
        {
            _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.NotAcceptableHere, null));
            return;
        }
        var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.Contact = [_contact!.CopyOf()];
        if (SessionExpires(request.Header) is { } sessionExpires)
        {
            ok.Header.UnknownHeaders.Add(sessionExpires);
            ok.Header.Require = "timer";
        }
        if (body is not null)
        {
            ok.Header.ContentType = "application/sdp";
            ok.Body = body;
        }
        _ = _transport.SendResponseAsync(ok);
        if (ok.Body is not null) _localSdp = ok.Body;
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
        CancellationTokenSource? refreshes;
        lock (_gate)
        {
            dialogue = _dialogue;
            if (!IsCallActive || dialogue is null) return;
            IsCallActive = false;
            _dialogue = null;
            refreshes = _refreshes;
            _refreshes = null;
        }
        refreshes?.Cancel();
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
