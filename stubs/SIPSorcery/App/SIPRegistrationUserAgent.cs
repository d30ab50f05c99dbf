// Part of the SIP and RTP library replacement (see README.md): a registration client (RFC 3261
// section 10) with digest authentication.
using SIPSorcery.SIP;

namespace SIPSorcery.SIP.App;

public sealed class SIPRegistrationUserAgent
{
    private readonly SIPTransport _transport;
    private readonly SIPEndPoint _registrar;
    private readonly SIPURI _aor;
    private readonly string _username;
    private readonly string _password;
    private readonly SIPURI? _contact;
    private readonly int _expiry;
    private readonly string[] _customHeaders;
    private readonly int _retryIntervalSeconds;
    private readonly int _failureRetryIntervalSeconds;
    private readonly int _maxAttempts;
    private readonly bool _exitOnUnequivocalFailure;
    private readonly string _callId = SIPMessage.NewCallId();
    private readonly string _fromTag = SIPMessage.NewTag();
    private readonly string _cnonce = SIPMessage.NewTag();
    private int _cseq;
    private SIPAuthenticationHeader? _challenge;
    private int _nonceCount;
    private CancellationTokenSource? _running;
    private volatile bool _registered;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    /// <param name="realm">Accepted for the program's call; the realm is taken from the registrar's challenge.</param>
    /// <param name="retryIntervalSeconds">Wait before the next attempt after no response.</param>
    /// <param name="failureRetryIntervalSeconds">Wait before trying again after a failure, when not told to stop.</param>
    /// <param name="maxAttempts">Attempts without a response before the registration fails.</param>
    public SIPRegistrationUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, SIPURI aor, string username, string password,
        string? realm, string registrarHost, SIPURI? contactURI, int expiry, string[]? customHeaders, int retryIntervalSeconds,
        int failureRetryIntervalSeconds, int maxAttempts, bool exitOnUnequivocalFailure)
    {
        _transport = transport;
        _registrar = outboundProxy ?? SIPEndPoint.ParseSIPEndPoint(registrarHost);
        _aor = aor;
        _username = username;
        _password = password;
        _contact = contactURI;
        _expiry = expiry;
        _customHeaders = customHeaders ?? [];
        _retryIntervalSeconds = retryIntervalSeconds;
        _failureRetryIntervalSeconds = failureRetryIntervalSeconds;
        _maxAttempts = maxAttempts;
        _exitOnUnequivocalFailure = exitOnUnequivocalFailure;
    }

    /// <summary>The AOR is username@registrar host; the Contact is username@ the transport's address.</summary>
    /// <param name="extraOption">Accepted for the program's call; this replacement has no behaviour for it.</param>
    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string registrarHost, int expiry,
        int retryIntervalSeconds, int failureRetryIntervalSeconds, int maxAttempts, bool exitOnUnequivocalFailure, bool extraOption)
        : this(transport, null, SIPURI.ParseSIPURI($"sip:{username}@{SIPEndPoint.ParseSIPEndPoint(registrarHost).Address}"), username, password,
            null, registrarHost, null, expiry, null, retryIntervalSeconds, failureRetryIntervalSeconds, maxAttempts, exitOnUnequivocalFailure)
    {
    }

    public void Start()
    {
        _running = new CancellationTokenSource();
        _ = RunAsync(_running.Token);
    }

    /// <summary>Stops refreshing; with unregister, a registered binding is removed (REGISTER with Expires 0).</summary>
    public void Stop(bool unregister)
    {
        _running?.Cancel();
        if (unregister && _registered)
        {
            _registered = false;
            _ = UnregisterAsync();
        }
    }

    private async Task UnregisterAsync()
    {
        try
        {
            // The request is written before the first await, so it goes out even when the
            // transport is shut down right after Stop.
            if (await RegisterAsync(0) is { StatusCode: >= 200 and < 300 } response) RegistrationRemoved?.Invoke(_aor, response);
        }
        catch (Exception)
        {
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        var unanswered = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var response = await RegisterAsync(_expiry);
                if (token.IsCancellationRequested) return;
                if (response is { StatusCode: >= 200 and < 300 })
                {
                    unanswered = 0;
                    _registered = true;
                    RegistrationSuccessful?.Invoke(_aor, response);
                    // Refreshed when 90 % of the granted time has run out.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, GrantedExpiry(response) * 9 / 10)), token);
                    continue;
                }
                if (response is null)
                {
                    RegistrationTemporaryFailure?.Invoke(_aor, null, "No response from the registrar.");
                    if (++unanswered < _maxAttempts)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_retryIntervalSeconds), token);
                        continue;
                    }
                    RegistrationFailed?.Invoke(_aor, null, $"No response from the registrar after {unanswered} attempts.");
                }
                else
                {
                    RegistrationFailed?.Invoke(_aor, response, $"{response.StatusCode} {response.ReasonPhrase}");
                }
                unanswered = 0;
                _registered = false;
                if (_exitOnUnequivocalFailure) return;
                await Task.Delay(TimeSpan.FromSeconds(_failureRetryIntervalSeconds), token);
            }
        }
        catch (Exception)
        {
            // Cancelled by Stop, or the transport was shut down.
        }
    }

    /// <summary>One REGISTER; a challenge is answered once with digest credentials.</summary>
    private async Task<SIPResponse?> RegisterAsync(long expiry)
    {
        for (var answered = false; ; answered = true)
        {
            var transaction = _transport.SendTransaction(_registrar, CreateRegister(expiry));
            var response = await transaction.WaitFinalAsync(ClientTransaction.Timeout);
            if (answered || response?.Challenge is not { } challenge) return response;
            _challenge = challenge;
            _nonceCount = 0;
        }
    }

    private SIPURI Contact => _contact ?? _transport.LocalURI(_username);

    private SIPRequest CreateRegister(long expiry)
    {
        var aor = NameAddr.Parse($"<{_aor}>");
        var from = aor.CopyOf();
        from.Parameters.Set("tag", _fromTag);
        var uri = SIPURI.ParseSIPURI("sip:" + _aor.Host);
        var request = SIPRequest.Create(SIPMethodsEnum.REGISTER, uri, _transport, from, aor, _callId, Interlocked.Increment(ref _cseq));
        request.Header.Contact = [new SIPContactHeader(NameAddr.Parse($"<{Contact}>"))];
        request.Header.Expires = expiry;
        foreach (var line in _customHeaders) request.Header.Add(line);
        // Credentials from the last challenge go with every later REGISTER, with the nonce count raised.
        if (_challenge is { } challenge)
            request.Header.AuthenticationHeaders = [challenge.Answer(_username, _password, SIPMethodsEnum.REGISTER, uri.ToString(), Interlocked.Increment(ref _nonceCount), _cnonce)];
        return request;
    }

    /// <summary>Our Contact's expires in the response, else the Expires header, else what was asked.</summary>
    private long GrantedExpiry(SIPResponse response)
    {
        var contact = Contact.ToString();
        var ours = response.Header.Contact.FirstOrDefault(c => c.ContactURI.ToString() == contact) ?? response.Header.Contact.FirstOrDefault();
        return ours is { Expires: >= 0 } ? ours.Expires : response.Header.Expires >= 0 ? response.Header.Expires : _expiry;
    }
}
