/*
 * Runs a second SIP listener on a LAN UDP address, where external extensions register with digest
 * authentication and place calls. Each call is bridged either to another registered extension or
 * out through the supplied trunk transport, and INVITEs arriving on the trunk can also be passed
 * in to one configured extension. Registrations are stored by number with an expiry time. They
 * share the `_gate` lock with the single active-call slot, so a second call while one is running
 * gets Busy Here. Each call is a nested `BridgeCall` that pairs one user agent per leg with two
 * cross-linked audio bridges, and it clears the owner's slot when it ends.
 */
using System.Net;
using System.Text.RegularExpressions;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace HikariDenwaPbx;

public sealed class ExternalExtensionGateway : IDisposable
{
    private readonly SIPTransport _trunk;
    private readonly SIPTransport _lan = new();
    private readonly PbxConfig _config;
    private readonly ExternalExtensionOptions _options;
    private readonly ExtensionDigestAuthenticator _authentication = new();
    private readonly IPAddress _lanAddress;
    private readonly IPAddress _trunkAddress;
    private readonly SIPEndPoint _upstream;
    /// <summary>
    /// Guards `_registrations`, `_call` and the disposed check made in `StartBridge` and `Dispose`.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Registration> _registrations = new(StringComparer.Ordinal);
    private BridgeCall? _call;
    private bool _disposed;
    /// <summary>
    /// Set from outside, and read only when an extension dials a number that is not another
    /// account; false answers such calls with 503.
    /// </summary>
    public bool TrunkAvailable { get; set; }
    /// <summary>
    /// Used as the From user and auth username on trunk-bound calls, falling back to
    /// `ContractedPhoneNumber` when null.
    /// </summary>
    public string? ResolvedCallerNumber { get; set; }
    public event Action<string>? OnLog;
    public bool HasActiveCall { get { lock (_gate) { return _call is not null; } } }
    /// <summary>
    /// Counts only unexpired entries; expired ones stay in the dictionary until
    /// `TryGetRegistration` looks up that number.
    /// </summary>
    public int RegisteredCount { get { lock (_gate) { return _registrations.Values.Count(r => r.Expires > DateTimeOffset.UtcNow); } } }

    public ExternalExtensionGateway(PbxConfig config, SIPTransport trunk, IPAddress trunkAddress)
    {
        _config = config;
        _options = config.ExternalExtensions;
        // Validation and the enabled check both run before any socket is opened, so a disabled or
        // invalid configuration leaves nothing to shut down.
        _options.Validate();
        if (!_options.Enabled) throw new ArgumentException("外部内線は無効です。");
        _trunk = trunk;
        _trunkAddress = trunkAddress;
        _lanAddress = IPAddress.Parse(_options.BindAddress);
        // The registrar endpoint serves two purposes: it is the destination for trunk-bound legs,
        // and its address is what incoming trunk INVITEs must come from.
        _upstream = SIPEndPoint.ParseSIPEndPoint($"udp:{config.SipRegistrarHost}:{config.SipRegistrarPort}");
        try
        {
            // If binding the UDP channel throws, the catch below shuts the LAN transport down
            // before rethrowing.
            _lan.AddSIPChannel(new SIPUDPChannel(_lanAddress, _options.Port));
            _lan.SIPTransportRequestReceived += OnLanRequest;
            // Both trace handlers rewrite outgoing SDP bodies on the LAN side through `FixOrigin`.
            _lan.SIPRequestOutTraceEvent += (_, _, request) => request.Body = FixOrigin(request.Body);
            _lan.SIPResponseOutTraceEvent += (_, _, response) => response.Body = FixOrigin(response.Body);
        }
        catch { _lan.Shutdown(); throw; }
    }

    private string? FixOrigin(string? body) => string.IsNullOrEmpty(body)
        ? body
        : Regex.Replace(body, @"(?m)^(o=[^\r\n]* IN IP4 )127\.0\.0\.1(?=\r?$)", "${1}" + _lanAddress);

    /// <summary>
    /// Only REGISTER and initial INVITEs (no To tag) are handled; re-INVITEs and every other method
    /// are dropped without a response.
    /// </summary>
    private async Task OnLanRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        try
        {
            if (_disposed) return;
            if (request.Method == SIPMethodsEnum.REGISTER) { await Register(remote, request); return; }
            if (request.Method != SIPMethodsEnum.INVITE || !string.IsNullOrEmpty(request.Header.To?.ToTag)) return;
            var number = request.Header.From?.FromURI?.User ?? "";
            var account = _options.Accounts.FirstOrDefault(a => a.Number == number);
            // An unknown From number and a failed digest check get the same 401 challenge, so the
            // reply does not reveal which accounts exist.
            if (account is null || !_authentication.Validate(request, remote, account)) { await Challenge(remote, request); return; }
            // An authenticated caller must also be registered and must send from exactly the
            // address and port it registered from, otherwise the reply is 403.
            if (!TryGetRegistration(number, out var source) || !source!.Endpoint.Address.Equals(remote.Address) || source.Endpoint.Port != remote.Port)
            { await Respond(request, SIPResponseStatusCodesEnum.Forbidden); return; }
            if (!ExternalExtensionOptions.IsDialNumber(request.URI.User)) { await Respond(request, SIPResponseStatusCodesEnum.BadRequest); return; }
            // Dialing another account bridges two LAN legs. The target's registration is checked
            // first; dialing your own number then gives 486.
            if (_options.Accounts.Any(a => a.Number == request.URI.User))
            {
                if (!TryGetRegistration(request.URI.User, out var target)) { await Respond(request, SIPResponseStatusCodesEnum.TemporarilyUnavailable); return; }
                if (request.URI.User == number) { await Respond(request, SIPResponseStatusCodesEnum.BusyHere); return; }
                StartBridge(request, false, false, target!, request.URI.User);
                return;
            }
            if (!TrunkAvailable) { await Respond(request, SIPResponseStatusCodesEnum.ServiceUnavailable); return; }
            // Any other valid dial number goes out over the trunk. The caller's own registration
            // is passed here, but `BridgeCall` ignores it for trunk-bound targets.
            StartBridge(request, false, true, source, request.URI.User);
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[外部内線] 要求を処理できませんでした ({ex.GetType().Name})。");
            // The 500 reply is best effort; a failure while sending it is swallowed.
            try { await Respond(request, SIPResponseStatusCodesEnum.InternalServerError); } catch {}
        }
    }

    private async Task Register(SIPEndPoint remote, SIPRequest request)
    {
        var number = request.Header.To?.ToURI?.User ?? "";
        var account = _options.Accounts.FirstOrDefault(a => a.Number == number);
        // The To and From users must match and name a configured account, so one account cannot
        // register another's number.
        if (request.Header.From?.FromURI?.User != number || account is null || !_authentication.Validate(request, remote, account))
        { await Challenge(remote, request); return; }
        var contacts = request.Header.Contact;
        if (contacts is not { Count: 1 }) { await Respond(request, SIPResponseStatusCodesEnum.BadRequest); return; }
        // The expiry comes from the Contact parameter, then the Expires header, then a default of
        // 300. Values above 3600 become 300 and nonzero values below 30 become 30. For example, 10
        // becomes 30, 7200 becomes 300, and 0 unregisters.
        long expiry = contacts[0].Expires >= 0 ? contacts[0].Expires : request.Header.Expires >= 0 ? request.Header.Expires : 300;
        if (expiry is < 0 or > 3600) expiry = 300;
        if (expiry > 0) expiry = Math.Max(30, expiry);
        lock (_gate)
        {
            if (expiry == 0) _registrations.Remove(number);
            else _registrations[number] = new(remote.CopyOf(), $"sip:{number}@{remote.Address}:{remote.Port}", DateTimeOffset.UtcNow.AddSeconds(expiry));
        }
        var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        // The 200 OK echoes a copy of the single contact and reports the granted expiry both in
        // the contact and in the Expires header.
        response.Header.Contact = [contacts[0].CopyOf()]; response.Header.Contact[0].Expires = expiry; response.Header.Expires = expiry;
        await _lan.SendResponseAsync(response);
        OnLog?.Invoke(expiry == 0 ? "[外部内線] 登録を解除しました。" : "[外部内線] 登録を受け付けました。");
    }

    private Task Respond(SIPRequest request, SIPResponseStatusCodesEnum status)
        => _lan.SendResponseAsync(SIPResponse.GetResponse(request, status, null));

    private Task Challenge(SIPEndPoint remote, SIPRequest request)
    {
        var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Unauthorised, null);
        // The challenge text is produced per remote endpoint by the authenticator, then parsed
        // into a WWW-Authenticate header.
        response.Header.AuthenticationHeaders = [SIPAuthenticationHeader.ParseSIPAuthenticationHeader(SIPAuthorisationHeadersEnum.WWWAuthenticate, _authentication.CreateChallenge(remote))];
        return _lan.SendResponseAsync(response);
    }

    private bool TryGetRegistration(string number, out Registration? registration)
    {
        lock (_gate)
        {
            // A hit counts only while unexpired; otherwise the entry is removed, which also prunes
            // stale registrations lazily.
            if (_registrations.TryGetValue(number, out registration) && registration.Expires > DateTimeOffset.UtcNow)
                return true;
            _registrations.Remove(number); registration = null; return false;
        }
    }

    /// <summary>
    /// Returning false leaves the INVITE for the caller to handle. True means the gateway has taken
    /// it, even if `StartBridge` then replies busy.
    /// </summary>
    public bool TryRouteIncoming(SIPRequest request)
    {
        if (request.Method != SIPMethodsEnum.INVITE || !string.IsNullOrEmpty(request.Header.To?.ToTag)) return false;
        if (_disposed || !TryGetRegistration(_options.IncomingExtension, out var registration)) return false;
        // Only the source address is compared with the registrar; the port is not checked.
        if (request.RemoteSIPEndPoint is null || !request.RemoteSIPEndPoint.Address.Equals(_upstream.Address)) return false;
        StartBridge(request, true, false, registration!, _options.IncomingExtension);
        return true;
    }

    private void StartBridge(SIPRequest request, bool fromTrunk, bool toTrunk, Registration registration, string destination)
    {
        lock (_gate)
        {
            // Busy and failure replies go back on the transport the INVITE arrived on.
            var transport = fromTrunk ? _trunk : _lan;
            if (_disposed || _call is not null)
            {
                _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null));
                return;
            }
            try
            {
                var call = new BridgeCall(this, request, fromTrunk, toTrunk, registration, destination);
                // `RunAsync` is not awaited; it catches its own exceptions and ends the call
                // itself.
                _call = call; _ = call.RunAsync();
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"[外部内線] 通話の準備に失敗しました ({ex.GetType().Name})。");
                _ = transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.ServiceUnavailable, null));
            }
        }
    }

    public void Dispose()
    {
        BridgeCall? call;
        // Setting `_disposed` under the lock stops new bridges and new LAN requests. `End` runs
        // after the lock is released, and `End` takes `_gate` itself when it finishes.
        lock (_gate) { if (_disposed) return; _disposed = true; call = _call; _registrations.Clear(); }
        try { call?.End(SIPResponseStatusCodesEnum.ServiceUnavailable); }
        finally { _lan.SIPTransportRequestReceived -= OnLanRequest; _lan.Shutdown(); }
    }

    private sealed record Registration(SIPEndPoint Endpoint, string Contact, DateTimeOffset Expires);

    /// <summary>
    /// Holds one bridged call. `_caller` serves the inbound leg and `_callee` dials the outbound
    /// leg, each with its own media session fed by one of two peered audio bridges.
    /// </summary>
    private sealed class BridgeCall
    {
        private readonly ExternalExtensionGateway _owner;
        private readonly SIPUserAgent _caller;
        private readonly SIPUserAgent _callee;
        private readonly SIPServerUserAgent _server;
        private readonly SIPRequest _request;
        private readonly bool _fromTrunk;
        private readonly bool _toTrunk;
        private readonly string _target;
        private readonly ExtensionAudioBridge _callerAudio = new();
        private readonly ExtensionAudioBridge _calleeAudio = new();
        private VoIPMediaSession? _callerMedia;
        private VoIPMediaSession? _calleeMedia;
        /// <summary>
        /// Zero until `End` swaps it to one, which makes teardown run once no matter which event
        /// triggers it.
        /// </summary>
        private int _ended;
        /// <summary>
        /// Replaced by the callee's 4xx–6xx failure status, so the caller hears why the far leg
        /// failed.
        /// </summary>
        private SIPResponseStatusCodesEnum _failure = SIPResponseStatusCodesEnum.TemporarilyUnavailable;

        public BridgeCall(ExternalExtensionGateway owner, SIPRequest request, bool fromTrunk, bool toTrunk, Registration registration, string destination)
        {
            _owner = owner; _request = request; _fromTrunk = fromTrunk; _toTrunk = toTrunk;
            // A trunk-bound target is `destination@Domain`; a LAN target is the contact recorded
            // at registration.
            _target = toTrunk ? $"sip:{destination}@{Domain}" : registration.Contact;
            _caller = new SIPUserAgent(fromTrunk ? owner._trunk : owner._lan, fromTrunk ? owner._upstream : null, false);
            // The trunk-bound leg is sent through the registrar endpoint; the LAN leg goes
            // straight to the registered address and port.
            _callee = new SIPUserAgent(toTrunk ? owner._trunk : owner._lan, toTrunk ? owner._upstream : registration.Endpoint, false);
            _callerAudio.Peer = _calleeAudio; _calleeAudio.Peer = _callerAudio;
            _server = _caller.AcceptCall(request);
            _server.CallCancelled += (_, _) => End(SIPResponseStatusCodesEnum.RequestTerminated);
            _caller.OnCallHungup += _ => End(SIPResponseStatusCodesEnum.TemporarilyUnavailable);
            _callee.OnCallHungup += _ => End(SIPResponseStatusCodesEnum.TemporarilyUnavailable);
            _callee.ClientCallFailed += (_, _, response) => { if (response?.StatusCode is >= 400 and <= 699) _failure = response.Status; };
            // When one leg is the trunk, tones received from the LAN-side agent are injected into
            // the trunk-side audio bridge. Between two extensions, tones are resent as DTMF
            // through the other agent. Tones from the trunk side are not forwarded.
            if (fromTrunk || toTrunk)
            {
                var callerSide = fromTrunk ? _callee : _caller; var trunkAudio = fromTrunk ? _callerAudio : _calleeAudio;
                callerSide.OnDtmfTone += (tone, _) => trunkAudio.InjectDtmfAsync(tone);
            }
            else
            {
                _caller.OnDtmfTone += (tone, _) => ForwardDtmf(_callee, tone);
                _callee.OnDtmfTone += (tone, _) => ForwardDtmf(_caller, tone);
            }
        }

        private static async Task ForwardDtmf(SIPUserAgent agent, byte tone)
        { try { if (agent.IsCallActive) await agent.SendDtmf(tone); } catch {} }

        /// <summary>
        /// The registrar host is used when `SipDomain` is blank.
        /// </summary>
        private string Domain => string.IsNullOrWhiteSpace(_owner._config.SipDomain) ? _owner._config.SipRegistrarHost : _owner._config.SipDomain;

        public async Task RunAsync()
        {
            try
            {
                _callerMedia = CreateMedia(_callerAudio, _fromTrunk);
                _calleeMedia = CreateMedia(_calleeAudio, _toTrunk);
                // A cancel or hangup may have ended the call while media was being created; in
                // that case both sessions are closed and dialing is skipped.
                if (Volatile.Read(ref _ended) != 0) { _callerMedia.Close("終了済み"); _calleeMedia.Close("終了済み"); return; }
                _server.Progress(SIPResponseStatusCodesEnum.Ringing);
                var realNumber = _owner.ResolvedCallerNumber ?? _owner._config.ContractedPhoneNumber;
                // A trunk-bound leg presents the real line number and trunk credentials. A LAN leg
                // presents the caller's number at the gateway's LAN address and port.
                var call = new SIPCallDescriptor(_target, null)
                { From = _toTrunk ? $"sip:{realNumber}@{Domain}" : $"sip:{SafeCaller(_request.Header.From?.FromURI?.User)}@{_owner._lanAddress}:{_owner._options.Port}",
                  Username = _toTrunk ? realNumber : null, AuthUsername = _toTrunk ? _owner._config.SipUsername : null, Password = _toTrunk ? _owner._config.SipPassword : null,
                  CustomHeaders = _toTrunk ? ExtensionCallAgent.BuildRealLineCustomHeaders(realNumber, Domain) : [] };
                // Rings for at most 30 seconds. A failure, an `End` during dialing, or a caller
                // cancel ends the call with the recorded failure status.
                if (!await _callee.Call(call, _calleeMedia, 30) || Volatile.Read(ref _ended) != 0 || _server.IsCancelled) { End(_failure); return; }
                // Session-timer answer headers are added only when the inbound leg came from the
                // trunk.
                var answerHeaders = _fromTrunk ? PbxLineManager.BuildSessionTimerAnswerHeaders(_request) : Array.Empty<string>();
                if (!await _caller.Answer(_server, _callerMedia, answerHeaders)) { End(SIPResponseStatusCodesEnum.NotAcceptableHere); return; }
                _owner.OnLog?.Invoke("[外部内線] 音声中継を開始しました。");
            }
            catch (Exception ex) { _owner.OnLog?.Invoke($"[外部内線] 通話を終了しました ({ex.GetType().Name})。"); End(SIPResponseStatusCodesEnum.ServiceUnavailable); }
        }

        /// <summary>
        /// Anything that is not a valid dial number is replaced with "anonymous" before it is
        /// placed in a From URI.
        /// </summary>
        private static string SafeCaller(string? value) => ExternalExtensionOptions.IsDialNumber(value) ? value! : "anonymous";
        private VoIPMediaSession CreateMedia(ExtensionAudioBridge audio, bool trunk)
        {
            var config = new VoIPMediaSessionConfig { MediaEndPoint = new MediaEndPoints { AudioSource = audio, AudioSink = audio }, BindAddress = trunk ? _owner._trunkAddress : _owner._lanAddress };
            // Trunk RTP binds within the range from `TrunkRtpPortStart` to `TrunkRtpPortStart +
            // 8`.
            if (trunk) config.RtpPortRange = new SIPSorcery.Sys.PortRange(_owner._options.TrunkRtpPortStart, _owner._options.TrunkRtpPortStart + 8, false);
            return new VoIPMediaSession(config);
        }

        public void End(SIPResponseStatusCodesEnum status = SIPResponseStatusCodesEnum.TemporarilyUnavailable)
        {
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            try
            {
                // `Reject` is sent only if the inbound INVITE was neither answered nor cancelled;
                // either of those already closes the transaction.
                try { if (!_server.IsUASAnswered && !_server.IsCancelled) _server.Reject(status, null); } catch {}
                foreach (var agent in new[] { _caller, _callee })
                {
                    // Each agent is hung up if connected, or cancelled if still dialing. Each step
                    // has its own catch so one failure does not skip the rest of the teardown.
                    try { if (agent.IsCallActive) agent.Hangup(); else if (agent.IsCalling || agent.IsRinging) agent.Cancel(); } catch {}
                    try { agent.Close(); } catch {}
                }
                try { _callerMedia?.Close("通話終了"); } catch {}
                try { _calleeMedia?.Close("通話終了"); } catch {}
                _callerAudio.CloseAudio(); _calleeAudio.CloseAudio();
            }
            finally
            {
                // The reference check keeps a stale call from clearing the slot if another call
                // has replaced it.
                lock (_owner._gate) if (ReferenceEquals(_owner._call, this)) _owner._call = null;
                _owner.OnLog?.Invoke("[外部内線] 通話を終了しました。");
            }
        }
    }
}
