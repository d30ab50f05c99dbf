/*
 * Contract for one async operation that yields a PbxConfig and honours a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace HikariDenwaPbx;

/// <summary>
/// 端末の初期設定や回線情報を自動取得するための境界。
/// </summary>
public interface IAceAutoProvisioning
{
    Task<PbxConfig> ProvisionAsync(CancellationToken cancellationToken);
}
