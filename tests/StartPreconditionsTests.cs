/*
 * Tests StartPreconditions on registrar host input. Each kind of bad input gets its own guidance,
 * and FindMissing reports that message as its only entry. A valid IPv4 address is accepted after
 * trimming.
 */
using Xunit;

namespace HikariDenwaPbx.Tests;

public class StartPreconditionsTests
{
    [Theory]
    [InlineData("  ", "未入力")]
    [InlineData("pbx.example", "ホスト名")]
    [InlineData("192.168.1", "先頭に0を付けない")]
    [InlineData("sip:192.168.1.1", "ポート番号")]
    [InlineData("192.168. 1.1", "半角の数字とピリオドだけ")]
    public void Bad_host_is_reported_with_its_own_guidance(string input, string guidance)
    {
        var problem = StartPreconditions.FindRegistrarHostProblem(input);
        Assert.Contains(guidance, problem);
        // For a bad host, FindMissing returns exactly the same text as FindRegistrarHostProblem
        // and nothing else.
        Assert.Equal([problem!], StartPreconditions.FindMissing(input));
    }

    [Fact]
    public void Good_address_after_trimming_has_no_problem()
    {
        // Spaces around the address are trimmed before it is checked.
        Assert.Null(StartPreconditions.FindRegistrarHostProblem(" 192.168.1.1 "));
        Assert.Empty(StartPreconditions.FindMissing("192.168.1.1"));
    }
}
