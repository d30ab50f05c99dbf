/*
 * Checks the registrar host entered before start and turns a problem into a user-facing message.
 * Input is trimmed and accepted only as dotted IPv4 with four decimal octets. A valid host name
 * and other text each get their own guidance. FindMissing wraps the single check in a list that is
 * empty when nothing is wrong.
 */
using System.Collections.Generic;
using System.Linq;

namespace HikariDenwaPbx;

/// <summary>
/// 開始押下時に足りない設定を調べる。
/// </summary>
public static class StartPreconditions
{
    private const string WhereToAsk =
        "値は、回線の工事資料や担当者に確認してください。";

    public static string NormalizeRegistrarHost(string? input) => (input ?? "").Trim();

    public static IReadOnlyList<string> FindMissing(string? registrarHostInput)
    {
        var missing = new List<string>();
        if (FindRegistrarHostProblem(registrarHostInput) is { } problem)
        {
            missing.Add(problem);
        }

        return missing;
    }

    /// <summary>
    /// 問題がなければ null。
    /// </summary>
    public static string? FindRegistrarHostProblem(string? registrarHostInput)
    {
        var host = NormalizeRegistrarHost(registrarHostInput);
        if (host.Length == 0)
        {
            return "「接続先」（SIPサーバーのアドレス）が未入力です。\n　　→ 「回線」タブの「接続先」欄に入力してください。" + WhereToAsk;
        }

        if (IsIPv4Address(host))
        {
            return null;
        }

        if (!LooksLikeIPv4Attempt(host) && IsHostName(host))
        {
            return "「接続先」の「" + host + "」はホスト名のようですが、このアプリはホスト名では接続できません。" +
                   "\n　　→ IPアドレス（0〜255の数字4つをピリオドで区切った形）で入力してください。" + WhereToAsk;
        }

        string guidance = host.Contains(':')
            ? "ポート番号（:5060 など）や「sip:」は付けず、アドレスだけを入力してください（IPv6アドレスには対応していません）。"
            : LooksLikeIPv4Attempt(host)
                ? "IPアドレスは「0〜255の数字4つをピリオドで区切った形」で入力してください（先頭に0を付けない）。"
                : "半角の数字とピリオドだけで、IPアドレスを入力してください（途中に空白を入れない）。";
        return "「接続先」の「" + host + "」は、IPアドレスとして読めません。"
             + "\n　　→ " + guidance + WhereToAsk;
    }

    private static bool LooksLikeIPv4Attempt(string host) => host.All(c => c == '.' || IsAsciiDigit(c));

    /// <summary>
    /// Exactly four parts are required, so "1.2.3" and "1.2.3.4.5" fail.
    /// </summary>
    private static bool IsIPv4Address(string host)
        => host.Split('.') is [var a, var b, var c, var d] && new[] { a, b, c, d }.All(IsOctet);

    /// <summary>
    /// The length and digit checks run before int.Parse, so it only ever sees one to three digits.
    /// Example: "255" passes, "256" fails the range, "01" fails the leading zero, and "" fails
    /// length.
    /// </summary>
    private static bool IsOctet(string part)
        => part.Length is >= 1 and <= 3
           && part.All(IsAsciiDigit)
           && !(part.Length > 1 && part[0] == '0')
           && int.Parse(part) <= 255;

    /// <summary>
    /// Each label must be 1 to 63 ASCII letters, digits or hyphens, with no hyphen at either end,
    /// and the whole host at most 253 characters. "a..b" fails on its empty label.
    /// </summary>
    private static bool IsHostName(string host) => host.Length <= 253
           && host.Split('.').All(label => label.Length is >= 1 and <= 63
               && label[0] != '-'
               && label[^1] != '-'
               && label.All(c => c == '-' || c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') || IsAsciiDigit(c)));

    private static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
}
