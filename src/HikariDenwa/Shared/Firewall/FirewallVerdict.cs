/*
 * Four outcomes of a firewall check: allowed, blocked, no rule or unknown.
 */
namespace HikariDenwa.Shared.Firewall;

public enum FirewallVerdict
{
    Allowed,
    Blocked,
    NoRule,
    Unknown,
}
