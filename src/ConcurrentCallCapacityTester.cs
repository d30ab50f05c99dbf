/*
 * Measures how many simultaneous calls a line accepts. It places a new outbound call about every
 * second and stops on a 486 Busy Here response, after 50 calls have been started, or on
 * cancellation. Each call is a Leg that pairs a SIPUserAgent with a sine-wave media session. The
 * agent's event handlers update the leg's state and the busy flag that the loop reads. Calls run
 * unawaited in the background, so states change while the loop continues. Legs still ringing or
 * answered are counted and reported, held for a given time, and then every leg is hung up or
 * cancelled and its media closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaPbx;

public sealed class ConcurrentCallCapacityTester
{
    public event Action<string>? OnLog;
    public event Action<int?>? OnResultUpdated;

    /// <summary>
    /// Caps the number of legs started, so the loop ends even if the destination never answers with
    /// 486.
    /// </summary>
    private const int MaxAttempts = 50;
    private enum LegState
    {
        Calling,
        Ringing,
        Answered,
        Busy,
        Failed
    }

    private sealed class Leg
    {
        public required SIPUserAgent Agent { get; init; }
        public required VoIPMediaSession Media { get; init; }
        /// <summary>
        /// Handlers move a leg to Ringing, Answered, Busy or Failed. Only Ringing and Answered
        /// count toward the result.
        /// </summary>
        public LegState State { get; set; } = LegState.Calling;
    }

    // 回線設定の発信先へ、約1秒ごとに新規通話を発信し続ける。
    // 話中(486)を検出して停止し、それまでに受理された呼び出し中/通話中の本数を測定結果として残す。
    public async Task RunAsync(
        SIPTransport sipTransport,
        SIPEndPoint outboundProxy,
        IPAddress localAddress,
        string domain,
        string authUsername,
        string password,
        string? callerNumber,
        string calledNumber,
        TimeSpan holdAfterBusyDuration,
        CancellationToken cancellationToken)
    {
        string destinationUri = ExtensionCallAgent.NormalizeDestination(calledNumber, domain);
        List<string> customHeaders = ExtensionCallAgent.BuildRealLineCustomHeaders(callerNumber, domain);
        string? fromUri = callerNumber is not null
            ? $"<sip:{callerNumber}@{domain}>"
            : null;

        var legs = new List<Leg>();
        bool busyDetected = false;
        // Null clears any previous count before the new measurement is reported.
        OnResultUpdated?.Invoke(null);
        OnLog?.Invoke($"[契約チャンネル数確認] {destinationUri} へ約1秒間隔で発信を続けます...");

        try
        {
            // busyDetected is set from a leg's failure handler, so a 486 on any earlier leg stops
            // new calls at the next check, up to about one second later.
            while (!busyDetected && legs.Count < MaxAttempts && !cancellationToken.IsCancellationRequested)
            {
                // This 1-based number is captured by the handlers for log messages, so the third
                // leg logs as 3.
                int legNumber = legs.Count + 1;
                var agent = new SIPUserAgent(sipTransport, outboundProxy);
                VoIPMediaSession media = CreateToneMediaSession(localAddress);
                var leg = new Leg { Agent = agent, Media = media };
                // The leg is added before its call starts, so the finally block tears it down even
                // if the loop exits early.
                legs.Add(leg);

                agent.ClientCallRinging += (_, _) =>
                {
                    leg.State = LegState.Ringing;
                    OnLog?.Invoke($"[契約チャンネル数確認] {legNumber}本目: 呼び出し中。");
                };
                agent.ClientCallAnswered += (_, _) =>
                {
                    leg.State = LegState.Answered;
                    OnLog?.Invoke($"[契約チャンネル数確認] {legNumber}本目: 応答されました。");
                };
                agent.ClientCallFailed += (_, err, resp) =>
                {
                    // Only a 486 response marks the leg Busy and ends the loop. Any other failure,
                    // or one with no response, marks it Failed and the loop goes on.
                    if (resp is not null && resp.Status == SIPResponseStatusCodesEnum.BusyHere)
                    {
                        leg.State = LegState.Busy;
                        busyDetected = true;
                        OnLog?.Invoke($"[契約チャンネル数確認] {legNumber}本目: 話中(486)を検出しました。");
                        return;
                    }
                    leg.State = LegState.Failed;
                    OnLog?.Invoke($"[契約チャンネル数確認] {legNumber}本目: 失敗({err})。");
                };

                var callDescriptor = new SIPCallDescriptor(destinationUri, null)
                {
                    Username = callerNumber ?? authUsername,
                    AuthUsername = authUsername,
                    Password = password,
                    From = fromUri,
                    CustomHeaders = customHeaders
                };

                // The call is not awaited, so the loop can wait a second and place the next leg
                // while this one is set up.
                _ = PlaceLegAsync(agent, callDescriptor, media);

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation skips ahead to counting and reporting instead of throwing out
                    // of the method.
                    break;
                }
            }

            // Only a leg's last reported state counts. A leg still in Calling, such as one placed
            // just before busy was detected, is excluded.
            int heldCount = legs.Count(l => l.State is LegState.Ringing or LegState.Answered);
            OnLog?.Invoke($"[契約チャンネル数確認] 受理(呼び出し中+通話中)本数: {heldCount}本。");
            OnResultUpdated?.Invoke(heldCount);

            try
            {
                // Accepted legs stay up for the requested time after measuring. Cancellation ends
                // this wait early without error.
                await Task.Delay(holdAfterBusyDuration, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            foreach (Leg leg in legs)
            {
                try
                {
                    // Answered calls are hung up and calls still being set up are cancelled.
                    // Exceptions are swallowed so that every leg's media is still closed.
                    if (leg.Agent.IsCallActive)
                    {
                        leg.Agent.Hangup();
                    }
                    else if (leg.Agent.IsCalling || leg.Agent.IsRinging)
                    {
                        leg.Agent.Cancel();
                    }
                }
                catch
                {
                }

                leg.Media.Close("capacity-test-finished");
            }
        }
    }

    private static async Task PlaceLegAsync(SIPUserAgent agent, SIPCallDescriptor callDescriptor, VoIPMediaSession media)
    {
        try
        {
            // 120 is passed as the ring timeout. Exceptions are discarded because no caller
            // observes this task; the leg keeps whatever state its handlers last set.
            await agent.Call(callDescriptor, media, 120);
        }
        catch (Exception)
        {
        }
    }

    private static VoIPMediaSession CreateToneMediaSession(IPAddress localAddress)
    {
        // Each leg gets its own generated sine-wave source, so no audio device is needed.
        var audioExtrasSource = new AudioExtrasSource(new AudioEncoder(), new AudioSourceOptions
        {
            AudioSource = AudioSourcesEnum.SineWave
        });

        return new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new SIPSorceryMedia.Abstractions.MediaEndPoints
            {
                AudioSource = audioExtrasSource
            },
            BindAddress = localAddress
        });
    }
}
