/*
 * Receives incoming SIP calls through one user agent and lets at most one call wait for an
 * extension to answer it. OnIncomingCall screens each INVITE in turn: the external router, number
 * coverage, then busy state. A call that passes gets Ringing and a fresh media session, and is
 * then either auto-answered after a short ring or parked in _pendingCall with
 * OnIncomingCallOffered raised. An extension must win TryClaimIncomingCall before
 * AnswerClaimedCallAsync will answer for it. The answered session, sink and extension id live in
 * fields that the hang-up handler and Dispose close or clear.
 */
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaPbx;

/// <summary>
/// 共有PBXの回線管理。
/// 着信を受け、応答待ちの着信を最大1件保持して各内線へ提示し、
/// 先にclaimした内線へ通話を渡す。
/// </summary>
public sealed class PbxLineManager : IDisposable
{
    /// <summary>
    /// The single user agent both accepts INVITEs and holds the one active call; its IsCallActive
    /// counts as busy for new calls.
    /// </summary>
    private readonly SIPUserAgent _userAgent;
    private readonly IPAddress _localAddress;
    /// <summary>
    /// Guards only the claim check-and-set in TryClaimIncomingCall; other reads and writes of
    /// _pendingCall do not take it.
    /// </summary>
    private readonly object _claimGate = new();
    private readonly object _numberAssignmentGate = new();
    /// <summary>
    /// Maps extension id to assigned number; a null value marks an extension that accepts any
    /// called number (see IsCalledNumberCovered).
    /// </summary>
    private readonly Dictionary<string, string?> _assignedNumbers = new();
    private readonly PortRange _rtpPortRange;
    /// <summary>
    /// Media session and sink of the answered call: set in AnswerCallAsync, cleared on hang-up or
    /// failed answer.
    /// </summary>
    private VoIPMediaSession? _mediaSession;
    private PannedAudioSink? _audioSink;
    /// <summary>
    /// The one call waiting for a claim; while it is non-null every further INVITE gets 486 Busy
    /// Here.
    /// </summary>
    private PendingIncomingCall? _pendingCall;
    /// <summary>
    /// True during the auto-answer ring and answer, so a second INVITE in that window is rejected
    /// as busy even though _pendingCall stays null.
    /// </summary>
    private bool _isAutoAnswering;
    /// <summary>
    /// Extension that answered the active call, or null for an auto-answered one; both hang-up
    /// methods compare against it.
    /// </summary>
    private string? _activeCallExtensionId;

    public bool AutoAnswerIncomingCalls { get; set; }
    // 自動応答までに呼出音を鳴らす時間。この間に取り消されたら応答しない。
    private static readonly TimeSpan RingDurationBeforeAutoAnswer = TimeSpan.FromSeconds(2);

    /// <summary>応答待ち中の着信（内線が名乗り出て応答するまで応答処理を保留しておく）。</summary>
    private sealed record PendingIncomingCall(
        SIPServerUserAgent ServerUserAgent,
        SIPRequest InviteRequest,
        VoIPMediaSession MediaSession,
        PannedAudioSink AudioSink)
    {
        /// <summary>
        /// Set once, under _claimGate, by the first extension to claim; later claims see it
        /// non-null and fail.
        /// </summary>
        public string? ClaimedByExtensionId { get; set; }
    }
    public event Action<string>? OnLog;
    /// <summary>応答可能な着信をUIへ通知する。値はログ照合用のCall-ID、相手、着信先。</summary>
    public event Action<string, string, string>? OnIncomingCallOffered;
    /// <summary>応答前に取消されたためUIの応答操作を無効化する。値はCall-ID。</summary>
    public event Action<string>? OnIncomingCallWithdrawn;
    /// <summary>通話確立/終了をUIへ通知するためのイベント。</summary>
    public event Action<string?, bool>? OnCallStateChanged;

    public PbxLineManager(SIPTransport sipTransport, PbxConfig config, IPAddress localAddress)
    {
        _localAddress = localAddress;
        _rtpPortRange = CreatePortRange(config.IncomingRtpPort, config.RtpPortRangeSize);

        // Example: host "pbx" with port 5060 gives "udp:pbx:5060"; the registrar is always reached
        // over UDP.
        var registrar = SIPEndPoint.ParseSIPEndPoint($"udp:{config.SipRegistrarHost}:{config.SipRegistrarPort}");
        _userAgent = new SIPUserAgent(sipTransport, registrar, false, null);

        _userAgent.OnCallHungup += dialogue =>
        {
            // The id is captured before clearing so OnCallStateChanged can still report which
            // extension was on the call.
            var extensionId = _activeCallExtensionId;
            _activeCallExtensionId = null;
            OnLog?.Invoke("[着信] 通話終了");
            _mediaSession?.Close("hangup");
            _mediaSession = null;
            _audioSink = null;
            OnCallStateChanged?.Invoke(extensionId, false);
        };

        _userAgent.OnIncomingCall += OnIncomingCall;
    }

    /// <summary>
    /// 着信を外部へ振り分ける。戻り値がtrueなら処理済みなので、ここでは着信を扱わない。
    /// </summary>
    public Func<SIPRequest, bool>? ExternalIncomingRouter { get; set; }

    private async void OnIncomingCall(SIPUserAgent userAgent, SIPRequest inviteRequest)
    {
        // A router returning true has taken the INVITE, so nothing here answers it, not even with
        // a busy response.
        if (ExternalIncomingRouter?.Invoke(inviteRequest) == true)
            return;

        // Uses the To URI user part, then the request URI user, then an empty string; an empty
        // number is covered only when no numbers are registered or some extension has a null
        // number.
        var calledNumber = inviteRequest.Header.To?.ToURI?.User ?? inviteRequest.URI?.User ?? "";
        OnLog?.Invoke($"[着信] {inviteRequest.Header.From?.FromURI} から {calledNumber} 宛の着信がありました。");

        if (!IsCalledNumberCovered(calledNumber))
        {
            OnLog?.Invoke($"[着信] {calledNumber} 宛だが、割り当てられた内線がないため話中を返します。");
            var uasReject = _userAgent.AcceptCall(inviteRequest);
            uasReject.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        // 応答可能な着信は最大1つ。通話中の着信も話中とする。
        if (_pendingCall != null || _isAutoAnswering || _userAgent.IsCallActive)
        {
            OnLog?.Invoke("[着信] 既に応答待ち/応答処理中/通話中の着信があるため、この着信を拒否します。");
            var uasReject = _userAgent.AcceptCall(inviteRequest);
            uasReject.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            return;
        }

        // Ringing is sent before the media session is built, so the caller hears ringback while
        // setup runs.
        var uas = _userAgent.AcceptCall(inviteRequest);
        uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);

        VoIPMediaSession mediaSession;
        PannedAudioSink audioSink;
        try
        {
            (mediaSession, audioSink) = CreateMediaSession(AudioPan.Center);
        }
        catch (Exception ex)
        {
            // 応答の準備ができないまま200 OKを返さないよう、応答前に503で拒否して終了する。
            OnLog?.Invoke($"[着信] 応答の準備に失敗したため、この着信を拒否します({ex.GetType().Name}: {ex.Message})。");
            uas.Reject(SIPResponseStatusCodesEnum.ServiceUnavailable, null);
            return;
        }

        // On this path no pending call is stored, so extensions are never offered the call and it
        // is answered with a null extension id.
        if (AutoAnswerIncomingCalls)
        {
            _isAutoAnswering = true;
            try
            {
                await AnswerAfterRingAsync(uas, inviteRequest, mediaSession, audioSink, extensionId: null);
            }
            finally
            {
                // Reset in finally so an exception while answering cannot leave every later call
                // rejected as busy.
                _isAutoAnswering = false;
            }
            return;
        }

        var callId = inviteRequest.Header.CallId;
        // The call is stored before the cancel handler is attached and before the offer event, so
        // a UI handler that claims synchronously already finds it.
        _pendingCall = new PendingIncomingCall(uas, inviteRequest, mediaSession, audioSink);
        uas.CallCancelled += OnPendingCallCancelled;
        OnLog?.Invoke("[着信] 各内線で応答できます。");
        // The Call-ID passed here is the same value OnIncomingCallWithdrawn later raises, so the
        // UI can match the two.
        OnIncomingCallOffered?.Invoke(callId, inviteRequest.Header.From?.FromURI?.ToString() ?? "", calledNumber);
    }

    /// <summary>内線に割り当てた番号を登録する。</summary>
    public void SetExtensionAssignedNumber(string extensionId, string? number)
    {
        lock (_numberAssignmentGate)
        {
            // Overwrites an earlier number for the same id; passing null makes the extension
            // accept every called number.
            _assignedNumbers[extensionId] = number;
        }
    }

    /// <summary>
    /// 着信宛て番号を受けられるかを判定する。登録が無いか、番号未割当の内線があれば
    /// すべての宛て番号を受け、そうでなければ割当番号と一致するときだけ受ける。
    /// </summary>
    private bool IsCalledNumberCovered(string calledNumber)
    {
        lock (_numberAssignmentGate)
        {
            // Example: {A:"0312", B:"0313"} covers only "0312" and "0313"; adding {C:null} covers
            // any number; an empty map covers all.
            return _assignedNumbers.Count == 0 ||
                   _assignedNumbers.Values.Any(assigned =>
                       assigned == null || assigned == calledNumber);
        }
    }

    private async Task AnswerAfterRingAsync(SIPServerUserAgent serverUserAgent, SIPRequest inviteRequest,
        VoIPMediaSession mediaSession, PannedAudioSink audioSink, string? extensionId)
    {
        // The wait ends on whichever comes first, the ring delay or a CANCEL; either way
        // AnswerCallAsync runs next, and its cancellation check drops a cancelled call.
        var cancelledDuringRing = new TaskCompletionSource();
        void onCancel(ISIPServerUserAgent _, SIPRequest __) => cancelledDuringRing.TrySetResult();
        serverUserAgent.CallCancelled += onCancel;

        try
        {
            await Task.WhenAny(Task.Delay(RingDurationBeforeAutoAnswer), cancelledDuringRing.Task);
        }
        finally
        {
            // Removed in finally so the handler is not left attached to the server user agent
            // after the wait.
            serverUserAgent.CallCancelled -= onCancel;
        }

        await AnswerCallAsync(serverUserAgent, inviteRequest, mediaSession, audioSink, extensionId);
    }

    private void OnPendingCallCancelled(ISIPServerUserAgent uas, SIPRequest cancelRequest)
    {
        OnLog?.Invoke("[着信] 応答待ち中に相手が発信を取り消しました。");
        // Read before ClearPendingCall nulls the field, so the withdrawal event can still name the
        // call.
        var callId = _pendingCall?.InviteRequest.Header.CallId;
        _pendingCall?.MediaSession.Close("cancelled");
        ClearPendingCall();
        if (callId is not null) OnIncomingCallWithdrawn?.Invoke(callId);
    }

    private void ClearPendingCall()
    {
        // Detaching stops a later CANCEL on a call that was already answered or cleared from
        // running the pending-call handler.
        if (_pendingCall is not null)
            _pendingCall.ServerUserAgent.CallCancelled -= OnPendingCallCancelled;
        _pendingCall = null;
    }

    /// <summary>先に名乗り出た内線だけがここで着信を取得する。</summary>
    public bool TryClaimIncomingCall(string extensionId)
    {
        lock (_claimGate)
        {
            // Read once: the cancel handler clears the field without this lock.
            var pending = _pendingCall;
            if (pending is null || pending.ClaimedByExtensionId is not null)
                return false;
            pending.ClaimedByExtensionId = extensionId;
            return true;
        }
    }

    public async Task AnswerClaimedCallAsync(string extensionId, AudioPan pan)
    {
        // Only the extension that won the claim gets past this; any other extension, or a caller
        // who has already cancelled, just logs and returns.
        var pending = _pendingCall;
        if (pending is null || pending.ClaimedByExtensionId != extensionId)
        {
            OnLog?.Invoke("[着信] この着信は既に他の内線が応答済みです。");
            return;
        }

        var callId = pending.InviteRequest.Header.CallId;
        // Cleared and withdrawn before answering so the other extensions stop offering the call;
        // the answering extension's pan then replaces the Center pan the sink was built with.
        ClearPendingCall();
        OnIncomingCallWithdrawn?.Invoke(callId);
        pending.AudioSink.Pan = pan;
        await AnswerCallAsync(pending.ServerUserAgent, pending.InviteRequest,
            pending.MediaSession, pending.AudioSink, extensionId);
    }

    private async Task AnswerCallAsync(SIPServerUserAgent serverUserAgent, SIPRequest inviteRequest,
        VoIPMediaSession mediaSession, PannedAudioSink audioSink, string? extensionId)
    {
        // A CANCEL can arrive between ringing and answering; the session is then closed and no
        // field is set.
        if (IsCancelledBeforeAnswer(serverUserAgent, mediaSession))
            return;

        // Set before the answer is sent; the failure branch below undoes all three and replies 488
        // Not Acceptable Here.
        _mediaSession = mediaSession;
        _audioSink = audioSink;
        _activeCallExtensionId = extensionId;

        // 200 OK応答時に入れるヘッダ。着信側のSession-Expiresがあればそれに、
        // 無ければ300秒+refresher=uasとして着信側(このUAS)がリフレッシュする。
        var answerHeaders = BuildSessionTimerAnswerHeaders(inviteRequest);

        if (!await _userAgent.Answer(serverUserAgent, mediaSession, answerHeaders))
        {
            OnLog?.Invoke("[着信] 応答できなかったため、この着信を拒否します。");
            _mediaSession = null;
            _audioSink = null;
            _activeCallExtensionId = null;
            mediaSession.Close("answer failed");
            serverUserAgent.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            return;
        }
        OnLog?.Invoke($"[着信] {extensionId ?? "未claim"}が応答し、通話を開始しました。");
        OnCallStateChanged?.Invoke(extensionId, true);
    }

    /// <summary>claim済みの内線だけが、確立済み通話をBYEで終了する。</summary>
    public void HangupClaimedCall(string extensionId)
    {
        // Only the extension recorded as answering may hang up; the OnCallHungup handler does the
        // cleanup and raises the state event.
        if (_activeCallExtensionId != extensionId)
        {
            OnLog?.Invoke("[着信] 通話中ではありません。");
            return;
        }

        _userAgent.Hangup();
    }

    /// <summary>どの内線もclaimしていない通話（自動応答など）を終了する。</summary>
    public void HangupUnclaimedCall()
    {
        // Refuses when an extension owns the call or no call is active, so this ends only an
        // auto-answered call.
        if (_activeCallExtensionId != null || !_userAgent.IsCallActive)
        {
            OnLog?.Invoke("[着信] 通話中ではありません。");
            return;
        }

        _userAgent.Hangup();
    }

    private bool IsCancelledBeforeAnswer(SIPServerUserAgent serverUserAgent, VoIPMediaSession? mediaSessionToClose)
    {
        if (!serverUserAgent.IsCancelled)
            return false;

        OnLog?.Invoke("[着信] 応答準備中に相手が発信を取り消したため、応答をキャンセルしました。");
        mediaSessionToClose?.Close("cancelled");
        return true;
    }

    /// <summary>
    /// 200 OKに入れるセッションタイマのヘッダを返す。
    /// 着信が示したSession-Expiresがあればそれに合わせ、なければ 300秒+refresher=uas で
    /// 着信側(このUAS)がリフレッシュする。
    /// </summary>
    internal static string[] BuildSessionTimerAnswerHeaders(SIPRequest inviteRequest)
    {
        // Takes the first unknown header beginning, case-insensitively, with "Session-Expires" or
        // its compact form "x:".
        var offered = inviteRequest.Header.UnknownHeaders
            .FirstOrDefault(h => h.StartsWith("Session-Expires", StringComparison.OrdinalIgnoreCase)
                              || h.StartsWith("x:", StringComparison.OrdinalIgnoreCase));
        // Example: "x: 1800;refresher=uac" loses its first two characters and becomes
        // "Session-Expires: 1800;refresher=uac".
        if (offered != null && offered.StartsWith("x:", StringComparison.OrdinalIgnoreCase))
            offered = "Session-Expires:" + offered[2..];   // コンパクト形式(x:)の正規化

        // "Require: timer" is always added, whether the interval came from the caller or the
        // 300-second default.
        return [offered ?? "Session-Expires: 300;refresher=uas", "Require: timer"];
    }

    private (VoIPMediaSession Session, PannedAudioSink Sink) CreateMediaSession(AudioPan initialPan)
    {
        var audioEndPoint = new WindowsAudioEndPoint(
            new AudioEncoder(false, false),
            -1,
            -1,
            false,
            true);
        // The sink is kept apart from the session so its pan can be changed when an extension
        // answers.
        var audioSink = new PannedAudioSink(initialPan);

        var mediaEndPoints = new MediaEndPoints
        {
            AudioSource = audioEndPoint,
            AudioSink = audioSink,
        };

        // Every session binds to the configured local address and takes its RTP ports from the one
        // shared range.
        var mediaSessionConfig = new VoIPMediaSessionConfig
        {
            MediaEndPoint = mediaEndPoints,
            BindAddress = _localAddress,
            RtpPortRange = _rtpPortRange,
        };

        return (new VoIPMediaSession(mediaSessionConfig), audioSink);
    }

    private static PortRange CreatePortRange(int startPort, int rangeSize)
    {
        // RTP uses even ports. Example: start 10001 with size 10 gives 10000 to 10010; a size
        // below 2 is raised to 2.
        var evenStart = startPort % 2 == 0 ? startPort : startPort - 1;
        var portCount = Math.Max(2, rangeSize);
        return new PortRange(evenStart, evenStart + portCount, false);
    }

    public void Dispose()
    {
        // Order matters: new calls stop first, a waiting call gets 503 and its media closed, then
        // the active media and the user agent close.
        _userAgent.OnIncomingCall -= OnIncomingCall;
        if (_pendingCall is not null)
        {
            _pendingCall.ServerUserAgent.Reject(SIPResponseStatusCodesEnum.ServiceUnavailable, null);
            _pendingCall.MediaSession.Close("disposed");
        }
        ClearPendingCall();

        _mediaSession?.Close("disposed");
        _userAgent.Close();
    }
}
