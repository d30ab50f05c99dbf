/*
 * Builds and tears down the PBX network parts as one unit: a registration client plus a line
 * manager, extension agents and an optional external gateway that all share the client's
 * transport. Start hands Build, the registration start and the teardown list to SessionLifecycle.
 * Build publishes the properties only once every part exists; on failure it disposes what it made
 * and rethrows. Teardown notifies the UI first, disposes the parts built on the transport before
 * the client that owns it, and finally clears the references.
 */
using System.Net;

namespace HikariDenwaPbx;

/// <summary>
/// PBXの通信部品(主装置・回線管理・各内線)とそのライフサイクルをまとめる。
/// 画面側はこれを生成してStartし、部品の生成後に登録が開始される。
/// </summary>
public sealed class PbxNetworkSession
{
    private readonly PbxConfig _config;
    private readonly SessionLifecycle _lifecycle;
    public bool IsRunning => _lifecycle.IsRunning;
    public SipExtensionClient? RegistrationClient { get; private set; }
    public PbxLineManager? LineManager { get; private set; }
    public ExternalExtensionGateway? ExternalGateway { get; private set; }
    public IReadOnlyList<(string Id, ExtensionCallAgent Agent)> Extensions { get; private set; } =
        Array.Empty<(string, ExtensionCallAgent)>();

    /// <summary>部品内部のログ(接頭辞込み)。</summary>
    public event Action<string>? OnLog;
    public event Action? OnSessionStarted;
    /// <summary>停止時、部品の破棄前に呼ぶ(UI購読の切り離し用)。</summary>
    public event Action? OnSessionStopping;

    public PbxNetworkSession(PbxConfig config)
    {
        _config = config;
        // Lifecycle messages go out through this session's OnLog without a prefix.
        _lifecycle = new SessionLifecycle(m => OnLog?.Invoke(m));
    }

    /// <summary>true=生成成功。登録開始もここで行う(失敗なら登録は動かない)。</summary>
    public bool Start(IPAddress localAddress)
    {
        return _lifecycle.Start(
            build: () => Build(localAddress),
            notifyStarted: () => OnSessionStarted?.Invoke(),
            beginWork: () => RegistrationClient!.StartRegistration(_config),
            teardownSteps: BuildTeardownSteps);
    }

    private void Build(IPAddress localAddress)
    {
        SipExtensionClient? registrationClient = null;
        PbxLineManager? lineManager = null;
        ExternalExtensionGateway? externalGateway = null;
        var extensions = new List<(string, ExtensionCallAgent)>();
        try
        {
            registrationClient = new SipExtensionClient(_config, localAddress);
            registrationClient.OnLog += m => OnLog?.Invoke("[主装置] " + m);

            lineManager = new PbxLineManager(registrationClient.Transport, _config, localAddress);
            lineManager.OnLog += m => OnLog?.Invoke(m);

            // A count of zero or less still builds one extension.
            var extensionCount = Math.Max(1, _config.ExtensionCount);
            for (var i = 0; i < extensionCount; i++)
            {
                var extensionId = ResolveExtensionName(_config, i);
                // Example: base 20000 with spacing 4 puts the third extension (i = 2) on port
                // 20008.
                var rtpPort = _config.ExtensionRtpPortBase + (i * _config.ExtensionRtpPortSpacing);
                var pan = ParseAudioPan(_config.ExtensionAudioPans, i);

                var agent = new ExtensionCallAgent(registrationClient.Transport, _config, localAddress, rtpPort, pan);
                agent.OnLog += m => OnLog?.Invoke($"[{extensionId}] {m}");
                extensions.Add((extensionId, agent));
            }

            if (_config.ExternalExtensions.Enabled)
            {
                externalGateway = new ExternalExtensionGateway(_config, registrationClient.Transport, localAddress);
                externalGateway.OnLog += m => OnLog?.Invoke(m);
                // From here on the line manager offers every INVITE to the gateway before handling
                // it itself.
                lineManager.ExternalIncomingRouter = externalGateway.TryRouteIncoming;
                var gateway = externalGateway;
                // Each registration change updates the gateway's trunk availability and the
                // contracted number it presents as caller.
                registrationClient.OnRegistrationStateChanged += registered =>
                {
                    gateway.TrunkAvailable = registered;
                    gateway.ResolvedCallerNumber = registrationClient.ResolvedContractedNumber;
                };
            }

            // Assigned only after every part exists, so a failed build leaves the properties as
            // they were.
            ExternalGateway = externalGateway;
            RegistrationClient = registrationClient;
            LineManager = lineManager;
            Extensions = extensions;
        }
        catch
        {
            // 途中で失敗したら作れたものを破棄する(一部だけ残さない/未Disposeのポートを残さない)。
            foreach (var (_, agent) in extensions) DisposeQuietly(agent);
            DisposeQuietly(externalGateway);
            DisposeQuietly(lineManager);
            DisposeQuietly(registrationClient);
            throw;
        }
    }

    /// <summary>一つの部品の破棄が例外で失敗しても、他の部品の破棄を止めないための防御的処理。</summary>
    private static void DisposeQuietly(IDisposable? disposable)
    {
        try { disposable?.Dispose(); } catch { /* 破棄の失敗は無視して続行 */ }
    }

    public void Stop()
    {
        _lifecycle.Stop(BuildTeardownSteps);
    }

    /// <summary>Stopの手順。例外で止まらないようSessionLifecycleが段ごとに実行する。</summary>
    private IReadOnlyList<SessionTeardownStep> BuildTeardownSteps()
    {
        // The UI is told first so it can unsubscribe while the parts still exist; the registration
        // client is disposed last because the other parts use its transport.
        var steps = new List<SessionTeardownStep>
        {
            new("画面への停止の通知", () => OnSessionStopping?.Invoke()),
        };
        if (ExternalGateway is { } gateway)
            steps.Add(new("外部内線の破棄", gateway.Dispose));
        foreach (var (id, agent) in Extensions)
            steps.Add(new(id + "の破棄", agent.Dispose));
        if (LineManager is { } lineManager)
            steps.Add(new("回線管理(着信)の破棄", lineManager.Dispose));
        if (RegistrationClient is { } registrationClient)
            steps.Add(new("主装置(SIP待受)の破棄", registrationClient.Dispose));
        // 破棄した部品を参照し続けないよう、参照をクリアする。
        steps.Add(new("部品の参照のクリア", () =>
        {
            ExternalGateway = null;
            Extensions = Array.Empty<(string, ExtensionCallAgent)>();
            LineManager = null;
            RegistrationClient = null;
        }));
        return steps;
    }

    /// <summary>設定の名称行が不足する場合は「内線N」の既定表示にフォールバックする。</summary>
    public static string ResolveExtensionName(PbxConfig config, int index) =>
        index < config.ExtensionNames.Length && !string.IsNullOrWhiteSpace(config.ExtensionNames[index])
            ? config.ExtensionNames[index]
            : $"内線{index + 1}";

    /// <summary>
    /// Parsing ignores case, so "center" gives Center; a missing or unknown entry also falls back
    /// to Center.
    /// </summary>
    private static AudioPan ParseAudioPan(string[] pans, int index) =>
        index < pans.Length && Enum.TryParse<AudioPan>(pans[index], ignoreCase: true, out var pan)
            ? pan
            : AudioPan.Center;
}
