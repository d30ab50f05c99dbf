/*
 * Keeps the contracted number and the additional numbers under one lock and raises Changed after
 * each setter. Changed is invoked outside the lock, on the caller's thread.
 */
namespace HikariDenwaPbx;

/// <summary>
/// 回線情報（ひかり電話契約番号・追加サービス番号）を保持する。
/// 取得した値を SetContractedNumber/SetAdditionalNumbers で登録する。
/// </summary>
public sealed class KnownNumbersRegistry
{
    public event Action? Changed;

    private readonly object _gate = new();
    private string? _contractedNumber;
    private IReadOnlyList<string> _additionalNumbers = [];

    public void SetContractedNumber(string number)
    {
        lock (_gate) _contractedNumber = number;
        Changed?.Invoke();
    }

    public void SetAdditionalNumbers(IReadOnlyList<string> numbers)
    {
        lock (_gate) _additionalNumbers = numbers;
        Changed?.Invoke();
    }

    /// <summary>契約番号 + 追加サービス番号（全件）。</summary>
    public IReadOnlyList<string> GetAllNumbers()
    {
        // A new list is built under the lock on each call: the contracted number first if it has
        // been set, then the additional numbers in their stored order.
        lock (_gate)
        {
            var list = new List<string>();
            if (_contractedNumber is not null) list.Add(_contractedNumber);
            list.AddRange(_additionalNumbers);
            return list;
        }
    }
}
