/*
 * Obtains line information for a local IPv4 address by running its own DHCP
 * DISCOVER/OFFER/REQUEST/ACK exchange from UDP port 68 to a DHCP server on port 67. FetchAsync
 * finds the interface that owns the address and binds a socket. It sends DISCOVER and waits for a
 * reply carrying the same transaction ID. It then sends REQUEST with vendor class option 124 and
 * reads vendor-specific option 125 from the ACK. Sub-options in that option become an
 * HgwProvisioningInfo. Failures along the exchange are written to onLog and end with a null
 * result.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace HikariDenwaPbx;

/// <summary>ひかり電話 DHCP Option 125（ベンダー固有オプション）から回線情報を取得する。</summary>
public sealed record HgwProvisioningInfo(
    string? ContractedNumber,
    IReadOnlyList<string> AdditionalNumbers,
    string? SipDomain,
    string? HgwManagementUrl);

public static class HgwProvisioningClient
{
    /// <summary>
    /// The enterprise number is written into the REQUEST's vendor class option and must also head
    /// option 125 in the ACK. The sub-option codes are matched inside that option.
    /// </summary>
    private const int NttEnterpriseNumber = 210;
    private const byte OptionVendorSpecific = 125;
    private const byte SuboptionContractedNumber = 202;
    private const byte SuboptionAdditionalNumber = 203;
    private const byte SuboptionSipDomain = 204;
    private const byte SuboptionHgwManagementUrl = 210;

    /// <param name="dhcpServerOverride">
    /// DISCOVER送信先のDHCPサーバーを直接指定する。
    /// null の場合はインターフェースに設定されたDHCPサーバーアドレスを使う。
    /// </param>
    public static async Task<HgwProvisioningInfo?> FetchAsync(IPAddress localAddress, Action<string>? onLog, TimeSpan timeout, IPAddress? dhcpServerOverride = null)
    {
        var nic = FindMatchingInterface(localAddress);
        if (nic is null)
        {
            onLog?.Invoke("[回線情報] ローカルIPに対応するネットワークインターフェースが見つかりません。");
            return null;
        }
        // The first DHCP server address recorded for the interface is used unless
        // dhcpServerOverride is given.
        var subnetServer = nic.GetIPProperties().DhcpServerAddresses.FirstOrDefault();
        var remoteServer = dhcpServerOverride ?? subnetServer;
        if (remoteServer is null)
        {
            onLog?.Invoke("[回線情報] DHCPサーバーアドレスが分からないため取得できません。");
            return null;
        }

        var mac = nic.GetPhysicalAddress().GetAddressBytes();
        var remoteEp = new IPEndPoint(remoteServer, 67);
        // Random.Shared.Next is non-negative, so xid stays below 2^31. The same xid is used in
        // both the DISCOVER and the REQUEST, and replies are matched on it.
        var xid = (uint)Random.Shared.Next();

        onLog?.Invoke($"[回線情報] {nic.Name} 経由で {localAddress}→{remoteEp} へDHCPDISCOVER(XID=0x{xid:x8})を送信します。");

        // The socket is disposed when FetchAsync returns. A null result means binding failed and
        // the reason is already logged.
        using var udpClient = CreateClientBoundToPort68(localAddress, onLog);
        if (udpClient is null) return null;

        try
        {
            // DISCOVER carries no requested address, no server identifier and no vendor class;
            // only REQUEST adds option 124.
            var discover = BuildDhcpPacket(DhcpMessageType.Discover, xid, mac, null, null, includeVendorClass: false);
            await udpClient.SendAsync(discover, discover.Length, remoteEp);
            var offer = await ReceiveMatchingAsync(udpClient, xid, timeout);
            if (offer is null)
            {
                onLog?.Invoke("[回線情報] DHCPOFFERが一定時間内に届きませんでした（この方式もサーバーが応答しない可能性があります）。");
                return null;
            }
            // ReceiveMatchingAsync filters only by transaction ID, so the message type is checked
            // here.
            if (offer.MessageType != (byte)DhcpMessageType.Offer)
            {
                onLog?.Invoke($"[回線情報] OFFER待ちで予期しない応答(種別コード{offer.MessageType})を受信しました。");
                return null;
            }
            onLog?.Invoke($"[回線情報] DHCPOFFER受信(提示IP={offer.YourAddress}、サーバー識別子={offer.ServerIdentifier})。REQUESTを送信します。");

            // REQUEST repeats the offered address as option 50 and the server identifier as option
            // 54. If the OFFER had no 4-byte option 54, ServerIdentifier is null and option 54 is
            // left out.
            var request = BuildDhcpPacket(DhcpMessageType.Request, xid, mac, offer.YourAddress, offer.ServerIdentifier, includeVendorClass: true);
            await udpClient.SendAsync(request, request.Length, remoteEp);
            var ack = await ReceiveMatchingAsync(udpClient, xid, timeout);
            if (ack is null)
            {
                onLog?.Invoke("[回線情報] DHCPACKが一定時間内に届きませんでした。");
                return null;
            }
            // A NAK is told apart from other unexpected types only so that the log can give a more
            // specific reason.
            if (ack.MessageType == (byte)DhcpMessageType.Nak)
            {
                onLog?.Invoke("[回線情報] DHCPサーバーがREQUESTをNAK(拒否)しました（認証オプションが必須の可能性があります）。");
                return null;
            }
            if (ack.MessageType != (byte)DhcpMessageType.Ack)
            {
                onLog?.Invoke($"[回線情報] ACK待ちで予期しない応答(種別コード{ack.MessageType})を受信しました。");
                return null;
            }
            onLog?.Invoke("[回線情報] DHCPACK受信。追加情報を解析します。");
            return ExtractProvisioningInfo(ack.Options);
        }
        catch (Exception ex)
        {
            onLog?.Invoke($"[回線情報] 取得に失敗しました: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Receives until a parseable DHCP reply with the given xid arrives or the deadline passes, and
    /// drops every other datagram. The deadline is fixed once for the whole wait, so unrelated
    /// traffic cannot extend it. With a 3 s timeout and an unrelated packet at 1 s, the next wait
    /// is about 2 s.
    /// </summary>
    private static async Task<DhcpParsedPacket?> ReceiveMatchingAsync(UdpClient udpClient, uint xid, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return null;
            var receiveTask = udpClient.ReceiveAsync();
            var completed = await Task.WhenAny(receiveTask, Task.Delay(remaining));
            if (!ReferenceEquals(completed, receiveTask)) return null;
            UdpReceiveResult result;
            try { result = await receiveTask; }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            var parsed = ParseDhcpPacket(result.Buffer);
            if (parsed is not null && parsed.TransactionId == xid) return parsed;
        }
    }

    /// <summary>
    /// Binds a UDP socket to localAddress:68 with address reuse, so replies addressed to the client
    /// port reach it. A SocketException during setup disposes the socket, logs, and returns null.
    /// </summary>
    private static UdpClient? CreateClientBoundToPort68(IPAddress localAddress, Action<string>? onLog)
    {
        Socket? socket = null;
        try
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // According to the log text below, this IOControl disables SIO_UDP_CONNRESET. A
            // failure is only logged and setup continues, which leaves ConnectionReset errors to
            // ReceiveMatchingAsync.
            try { socket.IOControl(unchecked((int)0x9800000C), [0, 0, 0, 0], null); }
            catch (Exception ex) { onLog?.Invoke("[回線情報] SIO_UDP_CONNRESETの無効化に失敗しました(" + ex.GetType().Name + ")。ONUが無応答のとき、取得失敗として扱われる可能性があります。"); }
            socket.Bind(new IPEndPoint(localAddress, 68));
            return new UdpClient { Client = socket };
        }
        catch (SocketException ex)
        {
            socket?.Dispose();
            onLog?.Invoke($"[回線情報] ポート68へのバインドに失敗しました({ex.SocketErrorCode})。" +
                "Windows標準のDHCPクライアントサービスがこのポートを排他的に使用しているため、この方式では応答を受信できません。");
            return null;
        }
    }

    /// <summary>
    /// Returns the first interface, in GetAllNetworkInterfaces order, that lists localAddress among
    /// its unicast addresses, or null.
    /// </summary>
    private static NetworkInterface? FindMatchingInterface(IPAddress localAddress)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.Equals(localAddress)) return nic;
            }
        }
        return null;
    }

    /// <summary>
    /// Lays out a BOOTP request: a 236-byte fixed header, the DHCP magic cookie at offset 236, then
    /// options ending with 255. For DISCOVER the options are 53,1,1, then 55,2,125,120, then 255,
    /// which makes 240 + 8 = 248 bytes.
    /// </summary>
    private static byte[] BuildDhcpPacket(DhcpMessageType messageType, uint xid, byte[] macAddress, IPAddress? requestedIp, IPAddress? serverId, bool includeVendorClass)
    {
        var options = new List<byte> { 53, 1, (byte)messageType };
        if (requestedIp is not null) { options.Add(50); options.Add(4); options.AddRange(requestedIp.GetAddressBytes()); }
        if (serverId is not null) { options.Add(54); options.Add(4); options.AddRange(serverId.GetAddressBytes()); }
        // The parameter request list asks for options 125 and 120.
        options.Add(55); options.Add(2); options.Add(OptionVendorSpecific); options.Add(120);
        if (includeVendorClass)
        {
            var vendorClass = BuildVendorClassOption(macAddress);
            options.Add(124); options.Add((byte)vendorClass.Length); options.AddRange(vendorClass);
        }
        options.Add(255);

        var packet = new byte[236 + 4 + options.Count];
        // Sets op 1 (request), hardware type 1 and address length 6. Every other header byte,
        // including ciaddr and flags, stays zero.
        packet[0] = 1; packet[1] = 1; packet[2] = 6; packet[3] = 0;
        Array.Copy(BitConverter.GetBytes(xid), 0, packet, 4, 4);
        // The client hardware address field starts at offset 28 and holds at most 16 bytes.
        Array.Copy(macAddress, 0, packet, 28, Math.Min(macAddress.Length, 16));
        packet[236] = 0x63; packet[237] = 0x82; packet[238] = 0x53; packet[239] = 0x63;
        options.CopyTo(packet, 240);
        return packet;
    }

    /// <summary>
    /// Returns 12 bytes: enterprise number 210 big-endian in bytes 0–3, the fixed bytes 7 and 6,
    /// then up to six MAC bytes. A shorter MAC leaves the trailing bytes zero.
    /// </summary>
    private static byte[] BuildVendorClassOption(byte[] macAddress)
    {
        var v = new byte[12];
        v[3] = NttEnterpriseNumber;
        v[4] = 7; v[5] = 6;
        Array.Copy(macAddress, 0, v, 6, Math.Min(macAddress.Length, 6));
        return v;
    }

    /// <summary>
    /// Returns null for data shorter than 240 bytes or data without the magic cookie. Options are
    /// collected by code, so a repeated code keeps its last value. Pad bytes are skipped, and
    /// parsing stops at 255 or at a truncated option.
    /// </summary>
    private static DhcpParsedPacket? ParseDhcpPacket(byte[] data)
    {
        if (data.Length < 236 + 4) return null;
        if (data[236] != 0x63 || data[237] != 0x82 || data[238] != 0x53 || data[239] != 0x63) return null;
        var xid = BitConverter.ToUInt32(data, 4);
        var yourAddress = new IPAddress(new[] { data[16], data[17], data[18], data[19] });

        var opts = new Dictionary<byte, byte[]>();
        var i = 240;
        while (i < data.Length && data[i] != 255)
        {
            if (data[i] == 0) { i++; continue; }
            if (i + 1 >= data.Length) break;
            var code = data[i]; var len = data[i + 1]; var start = i + 2;
            if (start + len > data.Length) break;
            opts[code] = data[start..(start + len)];
            i = start + len;
        }

        // A missing option 53 gives type 0, which FetchAsync reports as an unexpected reply.
        var messageType = opts.TryGetValue(53, out var mt) && mt.Length >= 1 ? mt[0] : (byte)0;
        IPAddress? serverId = opts.TryGetValue(54, out var sid) && sid.Length == 4 ? new IPAddress(sid) : null;
        return new DhcpParsedPacket(xid, yourAddress, messageType, serverId, opts);
    }

    /// <summary>
    /// If there is no option 125 of at least 5 bytes, the fields stay null and the list stays
    /// empty.
    /// </summary>
    private static HgwProvisioningInfo ExtractProvisioningInfo(Dictionary<byte, byte[]> options)
    {
        string? contractedNumber = null;
        var additionalNumbers = new List<string>();
        string? sipDomain = null;
        string? hgwUrl = null;

        if (options.TryGetValue(OptionVendorSpecific, out var vso) && vso.Length >= 5)
        {
            ParseVendorSpecificOption(vso, ref contractedNumber, additionalNumbers, ref sipDomain, ref hgwUrl);
        }
        return new HgwProvisioningInfo(contractedNumber, additionalNumbers, sipDomain, hgwUrl);
    }

    /// <summary>
    /// Option 125 data begins with a 4-byte big-endian enterprise number and a 1-byte length, and
    /// only enterprise 210 is read. Sub-options are code, length, value. The walk ends at the
    /// stated length or at the buffer end, whichever comes first. Repeated 202, 204 or 210 codes
    /// keep the last value, each 203 adds one number, and other codes are skipped.
    /// </summary>
    private static void ParseVendorSpecificOption(byte[] data, ref string? contractedNumber, List<string> additionalNumbers, ref string? sipDomain, ref string? hgwUrl)
    {
        var enterprise = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        if (enterprise != NttEnterpriseNumber) return;
        var totalLength = data[4];
        var end = Math.Min(5 + totalLength, data.Length);
        var i = 5;
        while (i < end)
        {
            if (i + 1 >= data.Length) break;
            var code = data[i]; var len = data[i + 1]; var start = i + 2;
            if (start + len > data.Length) break;
            switch (code)
            {
                case SuboptionContractedNumber: contractedNumber = Encoding.ASCII.GetString(data, start, len); break;
                case SuboptionAdditionalNumber: additionalNumbers.Add(Encoding.ASCII.GetString(data, start, len)); break;
                case SuboptionSipDomain: sipDomain = DecodeDnsName(data, start, len); break;
                case SuboptionHgwManagementUrl: hgwUrl = DecodeDnsName(data, start, len); break;
            }
            i = start + len;
        }
    }

    /// <summary>
    /// Reads length-prefixed labels and joins them with dots. It stops at a zero byte, at the end
    /// of the field, or at a label that would run past it. The bytes 3 'a' 'b' 'c' 2 'j' 'p' 0 give
    /// "abc.jp".
    /// </summary>
    private static string DecodeDnsName(byte[] data, int start, int length)
    {
        var labels = new List<string>();
        var i = start;
        var end = start + length;
        while (i < end && data[i] != 0)
        {
            var labelLen = data[i];
            i++;
            if (i + labelLen > end) break;
            labels.Add(Encoding.ASCII.GetString(data, i, labelLen));
            i += labelLen;
        }
        return string.Join('.', labels);
    }

    private sealed record DhcpParsedPacket(uint TransactionId, IPAddress YourAddress, byte MessageType, IPAddress? ServerIdentifier, Dictionary<byte, byte[]> Options);

    private enum DhcpMessageType : byte
    {
        Discover = 1,
        Offer = 2,
        Request = 3,
        Ack = 5,
        Nak = 6,
    }
}
