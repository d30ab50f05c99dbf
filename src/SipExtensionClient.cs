/*
 * Owns a UDP SIP transport bound to one local address and port, edits outgoing requests and
 * responses in its out-trace handlers, and runs REGISTER for the line. StartRegistration asks
 * HgwProvisioningClient for a contracted number over DHCP and falls back to the configured number.
 * It then builds a SIPRegistrationUserAgent and relays results through OnLog,
 * OnRegistrationStateChanged and OnRegisteredInfoUpdated. The handlers change a loopback SDP
 * origin to the bound address and remove payload 101 and Require tokens other than timer from
 * responses. Dispose sets a flag that StartRegistration checks after its await, then stops the
 * agent and shuts down the transport.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaPbx;

/// <summary>
/// SIP登録クライアント。
/// </summary>
public sealed class SipExtensionClient : IDisposable
{
    private readonly SIPTransport _sipTransport;
    private readonly IPAddress _localAddress;
    private readonly int _localPort;
    /// <summary>
    /// Assigned only after the provisioning await completes, so Dispose may run while this is still
    /// null.
    /// </summary>
    private SIPRegistrationUserAgent? _registrationAgent;
    /// <summary>
    /// The number used for the AOR, either from DHCP or from config; BuildRegisteredLineInfo
    /// prefers it over the configured value.
    /// </summary>
    private string? _resolvedContractedNumber;
    private bool _disposed;

    public SIPTransport Transport => _sipTransport;
    public IPAddress LocalAddress => _localAddress;
    public string? ResolvedContractedNumber => _resolvedContractedNumber;

    public event Action<string>? OnLog;
    public event Action<bool>? OnRegistrationStateChanged;
    public event Action<RegisteredLineInfo>? OnRegisteredInfoUpdated;
    public event Action<HgwProvisioningInfo>? OnProvisioningInfoFetched;

    public SipExtensionClient(PbxConfig config, IPAddress localAddress)
    {
        _localAddress = localAddress;
        _localPort = config.LocalSipPort;
        _sipTransport = new SIPTransport();
        _sipTransport.AddSIPChannel(new SIPUDPChannel(_localAddress, _localPort));
        
        // Via: の ;rport を取り除く
        _sipTransport.SIPRequestOutTraceEvent += (localEP, remoteEP, req) =>
        {
            // The SDP origin is fixed before the Content-Type check, and both helpers update
            // headers on the same request object.
            req.Header.Vias.TopViaHeader.ViaParameters.Remove("rport");
            req.Body = FixSdpOriginAddress(req.Body, req.Header);
            EnsureSdpContentType(req.Body, req.Header);
            
            if (req.Method == SIPMethodsEnum.INVITE)
            {
                // Outgoing INVITEs get the same method list that NormalizeInviteAnswerHeaders sets
                // on 2xx INVITE answers.
                req.Header.Allow = "INVITE, ACK, BYE, CANCEL, PRACK, UPDATE";
            }
        };

        _sipTransport.SIPResponseOutTraceEvent += (localEP, remoteEP, resp) =>
        {
            resp.Body = FixSdpOriginAddress(resp.Body, resp.Header);
            
            // Only responses lose payload type 101; outgoing requests keep any telephone-event
            // lines.
            resp.Body = RemoveTelephoneEventPayload(resp.Body, resp.Header);
            
            // Only provisional 1xx responses have their Require header cut down to the timer
            // token.
            if (resp.StatusCode is >= 100 and < 200)
            {
                RemoveUnsupportedRequireExtensions(resp.Header);
            }
            
            if (resp.Header.CSeqMethod == SIPMethodsEnum.INVITE && resp.StatusCode is >= 200 and < 300)
            {
                NormalizeInviteAnswerHeaders(resp.Header);
            }
        };
    }

    private static void NormalizeInviteAnswerHeaders(SIPHeader header)
    {
        header.Allow = "INVITE, ACK, BYE, CANCEL, PRACK, UPDATE";
        header.Supported = "timer";
    }

    /// <summary>
    /// token は大文字小文字を区別しない。
    /// </summary>
    private static void RemoveUnsupportedRequireExtensions(SIPHeader header)
    {
        if (string.IsNullOrEmpty(header.Require))
        {
            return;
        }

        // Tokens are trimmed and blanks dropped. Example: "100rel, Timer" becomes "Timer", and
        // "100rel" alone sets Require to null, removing the header.
        var kept = header.Require
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Equals("timer", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        header.Require = kept.Length > 0 ? string.Join(", ", kept) : null;
    }

    /// <summary>
    /// o=root 0 0 IN IP4 127.0.0.1 を現在の bind IP に修正。
    /// </summary>
    private string FixSdpOriginAddress(string? body, SIPHeader header)
    {
        if (string.IsNullOrEmpty(body))
        {
            return body!;
        }

        var newBody = Regex.Replace(
            body,
            @"(?<=^o=.*IN IP4 )127\.0\.0\.1(?=\r?$)",
            _localAddress.ToString(),
            RegexOptions.Multiline);

        // Regex.Replace returns the input instance when nothing matched, so Content-Length is
        // recomputed, as UTF-8 bytes, only after a real rewrite.
        if (!ReferenceEquals(newBody, body))
        {
            header.ContentLength = Encoding.UTF8.GetByteCount(newBody);
        }

        return newBody;
    }
    
    private static string RemoveTelephoneEventPayload(string? body, SIPHeader header)
    {
        // The cheap substring test skips all regex work for bodies that never mention
        // telephone-event.
        if (string.IsNullOrEmpty(body) || !body.Contains("telephone-event", StringComparison.OrdinalIgnoreCase))
        {
            return body!;
        }
        
        // Only the whole token 101 is dropped from an RTP/AVP audio line. Example: "m=audio 10000
        // RTP/AVP 0 8 101" becomes "m=audio 10000 RTP/AVP 0 8".
        var newBody = Regex.Replace(body, @"^m=audio (\d+) RTP/AVP ([^\r\n]+)", m =>
        {
            var kept = m.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(pt => pt != "101");
            var others = string.Join(' ', kept);
            return "m=audio " + m.Groups[1].Value + " RTP/AVP " + others;
        }, RegexOptions.Multiline);
        
        // Each rtpmap and fmtp line for 101 is deleted together with its line break, so no blank
        // lines are left behind.
        newBody = Regex.Replace(newBody, @"^a=rtpmap:101 .*\r?\n", string.Empty, RegexOptions.Multiline);
        newBody = Regex.Replace(newBody, @"^a=fmtp:101 .*\r?\n", string.Empty, RegexOptions.Multiline);
        
        if (!ReferenceEquals(newBody, body))
        {
            header.ContentLength = Encoding.UTF8.GetByteCount(newBody);
        }
        
        return newBody;
    }

    /// <summary>
    /// 本文があって Content-Type がなければ、application/sdp をつける。
    /// </summary>
    private static void EnsureSdpContentType(string? body, SIPHeader header)
    {
        if (!string.IsNullOrEmpty(body) && string.IsNullOrEmpty(header.ContentType))
        {
            header.ContentType = "application/sdp";
        }
    }

    /// <summary>
    /// Determine real local IP by issuing a dummy UDP connect.
    /// </summary>
    internal static IPAddress DetermineLocalAddress(string remoteHost, int remotePort)
    {
        try
        {
            // Connecting a UDP socket sends no packet; it only makes the OS pick the route and
            // local address toward the remote host, which LocalEndPoint then reports.
            using var tempSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            tempSocket.Connect(remoteHost, remotePort);
            return ((IPEndPoint)tempSocket.LocalEndPoint!).Address;
        }
        catch
        {
            // Any failure, such as a name that can't be resolved, yields IPAddress.Any rather than
            // an exception.
            return IPAddress.Any;
        }
    }

    /// <summary>
    /// This is async void, so callers cannot await it or see its errors; every exception is caught
    /// below and reported only through OnLog.
    /// </summary>
    public async void StartRegistration(PbxConfig config)
    {
        try
        {
            string registrarHost = $"{config.SipRegistrarHost}:{config.SipRegistrarPort}";

            // HGW 内線設定から各種情報を取得する
            OnLog?.Invoke("[回線情報] DHCPから契約電話番号・追加番号の自動取得を試みます...");
            
            // IPAddress.Parse throws on a malformed override. The catch below logs it, and no
            // registration agent is created.
            IPAddress? dhcpOverride = string.IsNullOrWhiteSpace(config.DhcpServerOverride)
                ? null
                : IPAddress.Parse(config.DhcpServerOverride);

            // The provisioning result is treated as possibly null, and a blank number counts the
            // same as no result.
            var provisioning = await HgwProvisioningClient.FetchAsync(
                _localAddress, OnLog, TimeSpan.FromSeconds(5), dhcpOverride);
            
            // 取得を待つ間に破棄された後なら登録は作らない。
            if (_disposed)
            {
                OnLog?.Invoke("[REGISTER] 破棄済みのため登録開始を中止しました。");
                return;
            }
            
            string effectiveContractedNumber = config.ContractedPhoneNumber;
            // OnProvisioningInfoFetched fires only when DHCP returned a non-blank number.
            if (!string.IsNullOrWhiteSpace(provisioning?.ContractedNumber))
            {
                OnLog?.Invoke($"[回線情報] DHCPから契約電話番号を自動取得しました: {provisioning.ContractedNumber}（設定ファイルの値より優先します）。");
                effectiveContractedNumber = provisioning.ContractedNumber;
                
                OnProvisioningInfoFetched?.Invoke(provisioning);
            }
            else
            {
                OnLog?.Invoke("[回線情報] DHCPからの自動取得に失敗したため、設定ファイルの契約電話番号を使います。");
            }

            _resolvedContractedNumber = effectiveContractedNumber;

            // REGISTER: sip:<電話番号>@<SIPドメイン> を AOR にする。
            if (!string.IsNullOrWhiteSpace(effectiveContractedNumber))
            {
                string sipDomain = string.IsNullOrWhiteSpace(config.SipDomain) ? config.SipRegistrarHost : config.SipDomain;
                SIPURI aor = SIPURI.ParseSIPURI($"sip:{effectiveContractedNumber}@{sipDomain}");
                SIPURI contactUri = SIPURI.ParseSIPURI($"sip:{effectiveContractedNumber}@{_localAddress}:{_localPort}");

                // The Contact points at this client's own bound address and port, so the registrar
                // can reach the UDP channel opened in the constructor.
                _registrationAgent = new SIPRegistrationUserAgent(
                    _sipTransport,
                    null, // outbound proxy なし
                    aor,
                    config.SipUsername,
                    config.SipPassword,
                    null, // realm は WWW-Authenticate で返される
                    registrarHost,
                    contactUri,
                    3600,
                    null,
                    60,
                    300,
                    3,
                    true);
            }
            else
            {
                // Without any number, the overload taking only username, password and registrar is
                // used, and no AOR or Contact is built here.
                _registrationAgent = new SIPRegistrationUserAgent(
                    _sipTransport,
                    config.SipUsername,
                    config.SipPassword,
                    registrarHost,
                    3600,
                    60,
                    300,
                    3,
                    true,
                    false);
            }

            // Handlers are attached before Start so that no registration outcome is missed.
            _registrationAgent.RegistrationSuccessful += (uri, resp) =>
            {
                OnLog?.Invoke($"[REGISTER 成功] {uri}");
                OnRegistrationStateChanged?.Invoke(true);
                OnRegisteredInfoUpdated?.Invoke(BuildRegisteredLineInfo(config, resp));
            };

            _registrationAgent.RegistrationFailed += (uri, resp, err) =>
            {
                OnLog?.Invoke($"[REGISTER 失敗] {uri} : {err}");
                OnRegistrationStateChanged?.Invoke(false);
            };

            // Temporary failures are only logged; OnRegistrationStateChanged is not raised for
            // them.
            _registrationAgent.RegistrationTemporaryFailure += (uri, resp, msg) =>
            {
                OnLog?.Invoke($"[REGISTER 一時失敗] {uri} : {msg}");
            };

            _registrationAgent.RegistrationRemoved += (uri, resp) =>
            {
                OnLog?.Invoke($"[REGISTER 解除] {uri}");
                OnRegistrationStateChanged?.Invoke(false);
            };

            _registrationAgent.Start();
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[REGISTER] 登録開始処理でエラーが発生しました: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private RegisteredLineInfo BuildRegisteredLineInfo(PbxConfig config, SIPResponse resp)
    {
        // All Contact bindings from the response are joined for display, or a placeholder is used
        // when the response has none.
        string contactBindings = resp.Header.Contact?.Count > 0
            ? string.Join(", ", resp.Header.Contact.Select(c => c.ToString()))
            : "(応答にContactなし)";

        // 応答の Contact に expires があればそちらを優先。
        long expires = resp.Header.Contact?.Count > 0 && resp.Header.Contact[0].Expires >= 0
            ? resp.Header.Contact[0].Expires
            : resp.Header.Expires;

        return new RegisteredLineInfo(
            _resolvedContractedNumber ?? config.ContractedPhoneNumber,
            string.IsNullOrWhiteSpace(config.SipDomain) ? config.SipRegistrarHost : config.SipDomain,
            config.SipRegistrarHost,
            config.SipRegistrarPort,
            _localAddress.ToString(),
            _localPort,
            expires,
            contactBindings);
    }

    public void Dispose()
    {
        // 取得待ちから戻った後の登録開始を止める
        _disposed = true;
        // The transport is shut down in finally, so it closes even if stopping the agent throws.
        try
        {
            _registrationAgent?.Stop(true);
        }
        finally
        {
            _sipTransport.Shutdown();
        }
    }
}
