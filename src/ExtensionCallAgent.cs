/*
 * Places outbound calls through the configured SIP registrar using a SIPSorcery SIPUserAgent, with
 * a Windows audio endpoint for local media. Each call attempt builds a new media session in
 * CreateMediaSession, with the microphone wrapped by a DTMF-injecting source and playback going
 * through a panned sink. The hangup handler closes that session and drops the sink and DTMF
 * source, which SendDtmfDigitsAsync and ApplyPanToActiveCall both check for. The caller number
 * comes from SetCallerNumber or from the configured contracted number, and it shapes the From URI
 * and the P-Preferred-Identity header.
 */
using System.Linq;
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaPbx;

/// <summary>
/// PBXのSIPサーバー経由で発信するSIPユーザーエージェント。
/// </summary>
public sealed class ExtensionCallAgent : IDisposable
{
    /// <summary>
    /// Each key's tone lasts 120 ms, both locally and in-band; SendDtmfDigitsAsync then adds a 150
    /// ms pause before the next key.
    /// </summary>
    private static readonly TimeSpan DtmfToneDuration = TimeSpan.FromMilliseconds(120);

    private readonly SIPUserAgent _userAgent;
    private readonly string _username;
    private readonly string _password;
    private readonly PortRange _rtpPortRange;
    private readonly string? _defaultCallerNumber;
    /// <summary>
    /// Set through SetCallerNumber and preferred over _defaultCallerNumber by
    /// EffectiveCallerNumber.
    /// </summary>
    private string? _callerNumberOverride;
    private readonly string _domain;
    private readonly IPAddress _localAddress;
    private readonly DtmfTonePlayer _dtmfTonePlayer;
    /// <summary>
    /// The session, sink and DTMF source are created together by CreateMediaSession and cleared
    /// together by the hangup handler; they are null before the first call attempt.
    /// </summary>
    private VoIPMediaSession? _mediaSession;
    private PannedAudioSink? _audioSink;
    private DtmfInjectingAudioSource? _dtmfAudioSource;

    public event Action<string>? OnLog;
    /// <summary>通話成立・切断でtrue/falseが届く。通話にボタンを合わせるための通知です。</summary>
    public event Action<bool>? OnCallStateChanged;

    /// <summary>通話中か。</summary>
    public bool IsCallActive => _userAgent.IsCallActive;

    public AudioPan Pan { get; set; }

    public ExtensionCallAgent(SIPTransport sipTransport, PbxConfig config, IPAddress localAddress, int rtpPort, AudioPan pan)
    {
        _username = config.SipUsername;
        _password = config.SipPassword;
        // Normalised by CreatePortRange to an even start, so the RTP session binds inside this
        // agent's own range.
        _rtpPortRange = CreatePortRange(rtpPort, config.RtpPortRangeSize);
        _localAddress = localAddress;
        // This domain is used for destination URIs, the From URI and P-Preferred-Identity, and
        // falls back to the registrar host when no domain is configured.
        _domain = string.IsNullOrWhiteSpace(config.SipDomain) ? config.SipRegistrarHost : config.SipDomain;
        Pan = pan;
        _dtmfTonePlayer = new DtmfTonePlayer(pan);
        if (!string.IsNullOrWhiteSpace(config.ContractedPhoneNumber))
            _defaultCallerNumber = config.ContractedPhoneNumber;

        // The server endpoint is always UDP, built from the registrar host and port.
        var serverEndPoint = SIPEndPoint.ParseSIPEndPoint($"udp:{config.SipRegistrarHost}:{config.SipRegistrarPort}");
        _userAgent = new SIPUserAgent(sipTransport, serverEndPoint, false);

        _userAgent.ClientCallRinging += (_, _) =>
        {
            OnLog?.Invoke("[発信中] 呼び出し中...");
        };
        _userAgent.ClientCallAnswered += (_, _) =>
        {
            OnLog?.Invoke("[発信] 応答されました。通話を開始します。");
            OnCallStateChanged?.Invoke(true);
        };
        // Only the UI state is reset here; PlaceCallAsync closes the media session when Call
        // reports that no call was set up.
        _userAgent.ClientCallFailed += (_, err, _) =>
        {
            OnLog?.Invoke("[発信失敗] " + err);
            OnCallStateChanged?.Invoke(false);
        };
        // Clearing the sink and DTMF source here makes SendDtmfDigitsAsync stop between keys and
        // makes ApplyPanToActiveCall only store the pan.
        _userAgent.OnCallHungup += _ =>
        {
            OnLog?.Invoke("[通話終了]");
            _mediaSession?.Close("hangup");
            _mediaSession = null;
            _audioSink = null;
            _dtmfAudioSource = null;
            OnCallStateChanged?.Invoke(false);
        };
    }

    /// <summary>パンを変更します。通話中であれば再生中の音声にも反映します。</summary>
    public void ApplyPanToActiveCall(AudioPan pan)
    {
        Pan = pan;
        _dtmfTonePlayer.Pan = pan;
        // With no session the pan is still kept in Pan, and CreateMediaSession uses it for the
        // next call's sink.
        if (_audioSink != null)
            _audioSink.Pan = pan;
    }

    /// <summary>
    /// 発信に使う発信者番号を指定する。
    /// null で元に戻す(設定ファイルの ContractedPhoneNumber を使う)。
    /// </summary>
    public void SetCallerNumber(string? number)
    {
        // Blank input counts as null, so the configured contracted number applies again.
        _callerNumberOverride = string.IsNullOrWhiteSpace(number) ? null : number;
    }

    private string? EffectiveCallerNumber => _callerNumberOverride ?? _defaultCallerNumber;

    /// <summary>相手番号はすでにSIP URIならそのまま使い、番号だけなら数字を取り出してドメインを付けます。</summary>
    internal static string NormalizeDestination(string destination, string domain)
    {
        var input = destination.Trim();
        if (input.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || input.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            return input;
        var number = new string(input.Where(char.IsDigit).ToArray());
        return $"sip:{number}@{domain}";
    }

    internal static List<string> BuildRealLineCustomHeaders(string? callerNumber, string domain)
    {
        // Requests a 300-second session timer refreshed by this client, with a minimum of 300
        // seconds.
        var headers = new List<string>
        {
            "Session-Expires: 300;refresher=uac",
            "Supported: timer",
            "Min-SE: 300",
        };
        if (callerNumber != null)
        {
            headers.Add(
                $"P-Preferred-Identity: <sip:{callerNumber}@{domain}>, <tel:{callerNumber};phone-context={domain}>");
        }

        return headers;
    }

    /// <summary>発信し、通話が確立(応答)するまで待てたらtrueを返す。</summary>
    public async Task<bool> PlaceCallAsync(string destination)
    {
        // Only one call at a time is allowed, because the media fields hold a single session.
        if (_userAgent.IsCallActive)
        {
            OnLog?.Invoke("[発信] 既に通話中のため発信できません。");
            return false;
        }

        var sipDestination = NormalizeDestination(destination, _domain);
        try
        {
            // Creating the session binds an RTP port from the range, so a port that is already
            // taken fails here, before any SIP request is sent.
            _mediaSession = CreateMediaSession();
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[発信] 発信の準備に失敗しました({ex.GetType().Name}: {ex.Message})。" +
                          "このアプリの他の起動中インスタンスがないか確認してください。");
            return false;
        }
        OnLog?.Invoke($"[発信] {sipDestination} へ発信します...");
        var callerNumber = EffectiveCallerNumber;
        var fromUri = callerNumber != null ? $"<sip:{callerNumber}@{_domain}>" : null;
        var customHeaders = BuildRealLineCustomHeaders(callerNumber, _domain);
        // The displayed Username is the caller number when one is set, while AuthUsername stays
        // the SIP account so digest authentication still uses the account credentials.
        var callDescriptor = new SIPCallDescriptor(sipDestination, null)
        {
            Username = callerNumber ?? _username,
            AuthUsername = _username,
            Password = _password,
            From = fromUri,
            CustomHeaders = customHeaders
        };

        try
        {
            // The last argument is the ring timeout in seconds; the media session passed here is
            // the one just created.
            var isCallSetup = await _userAgent.Call(callDescriptor, _mediaSession, 30);
            OnLog?.Invoke(isCallSetup ? "[発信] 通話を開始しました。" : "[発信] 通話を確立できませんでした。");
            // A call that was not set up frees its RTP port; the next attempt builds a new session.
            if (!isCallSetup) _mediaSession?.Close("call failed");
            return isCallSetup;
        }
        catch (Exception ex)
        {
            // The field is not reset on this path; the next PlaceCallAsync replaces it with a new
            // session.
            _mediaSession?.Close("call failed");
            OnLog?.Invoke($"[発信] 発信処理中にエラーが発生しました({ex.GetType().Name}: {ex.Message})。");
            return false;
        }
    }

    /// <summary>
    /// 通話中にダイヤルキー(0-9 * # など)をインバンドDTMFで送信します。
    /// 送信できない文字は無視します。各キーのトーンは手元でも再生します。
    /// </summary>
    public async Task SendDtmfDigitsAsync(string digits)
    {
        // Both checks are needed, because the DTMF source exists only after a session has been
        // created and until hangup.
        if (!_userAgent.IsCallActive || _dtmfAudioSource == null)
        {
            OnLog?.Invoke("[DTMF] 通話中でないため送信できません。");
            return;
        }

        foreach (var key in digits)
        {
            // The far end can hang up between keys, and the hangup handler then drops the source.
            if (_dtmfAudioSource is not { } dtmfAudioSource)
                break;

            // Samples are generated at 8000 Hz only to test whether the key has a DTMF tone; null
            // means it does not, and the key is skipped.
            if (DtmfTonePlayer.GenerateToneSamples(key, 8000, DtmfToneDuration) == null)
            {
                OnLog?.Invoke($"[DTMF] '{key}' は送信できない文字のため無視します。");
                continue;
            }

            OnLog?.Invoke($"[DTMF] '{key}' をインバンド(音声帯域内)で送信します。");
            _dtmfTonePlayer.PlayTone(key, DtmfToneDuration);
            await dtmfAudioSource.InjectToneAsync(key, DtmfToneDuration, 20);
            await Task.Delay(150);
        }
    }

    public void Hangup()
    {
        // An answered call is ended with BYE through Hangup, while a call that is still calling or
        // ringing is cancelled.
        if (_userAgent.IsCallActive)
        {
            _userAgent.Hangup();
        }
        else if (_userAgent.IsCalling || _userAgent.IsRinging)
        {
            // 応答前の発信はCANCELで取り消す。
            OnLog?.Invoke("[切断] 応答前の発信を取り消します。");
            _userAgent.Cancel();
        }
        else
        {
            OnLog?.Invoke("[切断] 通話中ではありません。");
        }
    }

    private VoIPMediaSession CreateMediaSession()
    {
        var audioEncoder = new AudioEncoder(false, false);
        var audioEndPoint = new WindowsAudioEndPoint(audioEncoder, -1, -1, false, true);
        _dtmfAudioSource = new DtmfInjectingAudioSource(audioEndPoint);
        _audioSink = new PannedAudioSink(Pan);
        _audioSink.OnPlaybackStarted += () =>
        {
            OnLog?.Invoke("[発信中] 音声の再生を開始しました(早期メディア/応答のどちらか早い方)。");
        };
        var mediaEndPoints = new MediaEndPoints
        {
            AudioSource = _dtmfAudioSource,
            AudioSink = _audioSink,
        };
        var mediaSessionConfig = new VoIPMediaSessionConfig
        {
            MediaEndPoint = mediaEndPoints,
            BindAddress = _localAddress,
            RtpPortRange = _rtpPortRange,
        };
        return new VoIPMediaSession(mediaSessionConfig);
    }

    private static PortRange CreatePortRange(int startPort, int rangeSize)
    {
        // For example, start 10001 with size 1 gives start 10000 and size 2, so the range is 10000
        // to 10002; the size is never less than 2.
        var normalizedStart = startPort % 2 == 0 ? startPort : startPort - 1;
        var normalizedSize = Math.Max(2, rangeSize);
        return new PortRange(normalizedStart, normalizedStart + normalizedSize, false);
    }

    public void Dispose()
    {
        // The tone player is disposed first, then the media session is closed, and finally the
        // user agent closes.
        _dtmfTonePlayer.Dispose();
        _mediaSession?.Close("disposed");
        _userAgent.Close();
    }
}
