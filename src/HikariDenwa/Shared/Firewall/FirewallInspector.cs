using System.Net.NetworkInformation;

namespace HikariDenwa.Shared.Firewall;

/// <summary>Detail は判定の根拠（規則名、または読めなかった理由）で、ログに載せる。</summary>
public sealed record FirewallInspection(FirewallVerdict Verdict, string Detail);

/// <summary>
/// Windows ファイアウォールの受信規則のうち、このプログラムに掛かるものを調べる。
/// </summary>
public static class FirewallInspector
{
    private const int DirectionInbound = 1; // NET_FW_RULE_DIR_IN
    private const int ActionAllow = 1;      // NET_FW_ACTION_ALLOW (0 is block)
    private const int ProtocolUdp = 17, ProtocolAny = 256;
    private static readonly int[] ProfileBits = [1, 2, 4]; // NET_FW_PROFILE2_DOMAIN, _PRIVATE, _PUBLIC
    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    /// <summary>
    /// Judges inbound UDP for this program on adapterName's network: the profile is that of the
    /// adapter's network, and only rules for UDP on every interface or on adapterName count. A
    /// blank name, or one that matches no adapter, falls back to the current profiles.
    /// </summary>
    public static Task<FirewallInspection> InspectAsync(string programPath, string adapterName) =>
        // Walking every rule through COM is slow, so it runs off the UI thread.
        Task.Run(() =>
        {
            try
            {
                var policyType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("HNetCfg.FwPolicy2") : null;
                if (policyType is null)
                    return new FirewallInspection(FirewallVerdict.Unknown, "ファイアウォールの設定を読めません（HNetCfg.FwPolicy2 がありません）");

                dynamic policy = Activator.CreateInstance(policyType)!;
                int currentProfiles = ProfileOf(adapterName) ?? (int)policy.CurrentProfileTypes;
                if (ProfileBits.Where(bit => (currentProfiles & bit) != 0).All(bit => !(bool)policy.FirewallEnabled[bit]))
                    return new FirewallInspection(FirewallVerdict.Allowed, "ファイアウォールは無効です");

                var allowed = new List<string>();
                var blocked = new List<string>();
                foreach (dynamic rule in policy.Rules)
                {
                    // Rules may store the path with environment variables such as %ProgramFiles%.
                    string? application = rule.ApplicationName;
                    int protocol = rule.Protocol;
                    if (application is null || (int)rule.Direction != DirectionInbound || !(bool)rule.Enabled ||
                        ((int)rule.Profiles & currentProfiles) == 0 || (protocol != ProtocolUdp && protocol != ProtocolAny) ||
                        (rule.Interfaces is Array interfaces && interfaces.Length > 0 &&
                         !interfaces.Cast<object>().Any(name => name as string == adapterName)) ||
                        !string.Equals(Environment.ExpandEnvironmentVariables(application), programPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    ((int)rule.Action == ActionAllow ? allowed : blocked).Add((string)rule.Name);
                }

                // A block rule wins over an allow rule, as in the firewall itself.
                return blocked.Count > 0 ? new FirewallInspection(FirewallVerdict.Blocked, "ブロック規則: " + string.Join("、", blocked))
                    : allowed.Count > 0 ? new FirewallInspection(FirewallVerdict.Allowed, "許可規則: " + string.Join("、", allowed))
                    : new FirewallInspection(FirewallVerdict.NoRule, "このプログラムの受信規則はありません");
            }
            catch (Exception ex)
            {
                return new FirewallInspection(FirewallVerdict.Unknown, $"ファイアウォールの設定を読めません（{ex.GetType().Name}: {ex.Message}）");
            }
        });

    /// <summary>The firewall profile bit of the network that adapterName is on, or null when unknown.</summary>
    private static int? ProfileOf(string adapterName)
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == adapterName);
        if (nic is null || Type.GetTypeFromCLSID(NetworkListManagerClsid) is not { } managerType)
            return null;

        dynamic manager = Activator.CreateInstance(managerType)!;
        foreach (dynamic connection in manager.GetNetworkConnections())
        {
            if ((Guid)connection.GetAdapterId() != Guid.Parse(nic.Id))
                continue;
            // NLM_NETWORK_CATEGORY: 0 public, 1 private, 2 domain authenticated.
            return (int)connection.GetNetwork().GetCategory() switch { 0 => 4, 1 => 2, _ => 1 };
        }
        return null;
    }
}
