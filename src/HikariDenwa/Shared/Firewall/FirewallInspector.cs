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

    /// <summary>
    /// adapterName is not used: rules are not narrowed by interface, so a rule limited to another
    /// adapter still counts.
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
                int currentProfiles = policy.CurrentProfileTypes;
                var allowed = new List<string>();
                var blocked = new List<string>();
                foreach (dynamic rule in policy.Rules)
                {
                    // Rules may store the path with environment variables such as %ProgramFiles%.
                    string? application = rule.ApplicationName;
                    if (application is null || (int)rule.Direction != DirectionInbound || !(bool)rule.Enabled ||
                        ((int)rule.Profiles & currentProfiles) == 0 ||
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
}
