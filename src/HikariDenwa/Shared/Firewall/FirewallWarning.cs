/*
 * Turns a FirewallInspection into a log line and, unless the verdict is Allowed, a modal warning
 * owned by the given window. The log always gets the verdict text and the inspection's Detail. The
 * dialog says which traffic, from which device, may not reach the local address and what the user
 * will then see.
 */
using System.Windows;

namespace HikariDenwa.Shared.Firewall;

public static class FirewallWarning
{
    /// <summary>
    /// 判定をログに残し、許可が確かめられないときは、何が届かなくなるかを警告する。
    /// trafficForLog はログ用、trafficForDialog は警告用の「届くもの」の説明。symptom は届かないときの見え方。
    /// </summary>
    public static void ShowIfNeeded(Window owner, FirewallInspection inspection, string localAddress, Action<string> log,
        string trafficForLog, string trafficForDialog, string sourceDevice, string symptom)
    {
        var verdictText = inspection.Verdict switch
        {
            FirewallVerdict.Allowed => "受信は許可されています",
            FirewallVerdict.Blocked => "受信がブロックされています",
            FirewallVerdict.NoRule => "受信を許可する規則がありません",
            _ => "受信の許可を確認できませんでした",
        };
        log($"[ファイアウォール] {trafficForLog}: {verdictText}（{inspection.Detail}）");

        // Allowed includes the inspector's firewall-disabled case, so no dialog appears then
        // either.
        if (inspection.Verdict == FirewallVerdict.Allowed)
        {
            return;
        }

        var stateText = inspection.Verdict == FirewallVerdict.Unknown
            ? "Windows ファイアウォールの状態を確認できませんでした。"
            : $"Windows ファイアウォールで、このプログラムの{verdictText}。";
        MessageBox.Show(
            owner,
            $"{stateText}\n\n" +
            $"このままでは、{trafficForDialog}（{sourceDevice} 経由）が、このPC（{localAddress}）に届かないおそれがあります。\n" +
            $"その場合、{symptom}\n\n" +
            "Windows ファイアウォールで、このプログラムの通信を許可してください。",
            "ファイアウォールの確認",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
