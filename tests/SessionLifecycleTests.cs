/*
 * Tests SessionLifecycle.Start and Stop. A start that throws at the build, notify or begin step
 * returns false, stays stopped and can be started again. Teardown steps run only when the failure
 * comes after build. Stop runs every teardown step even when a step or the log callback throws.
 */
using Xunit;

namespace HikariDenwaPbx.Tests;

public class SessionLifecycleTests
{
    [Theory]
    [InlineData("build", false)]
    [InlineData("notify", true)]
    [InlineData("begin", true)]
    public void Failed_start_is_left_stopped_and_can_start_again(string failAt, bool tornDown)
    {
        var session = new SessionLifecycle(_ => { });
        var tornDownNow = false;
        Action step(string name) => () => { if (name == failAt) throw new InvalidOperationException(name); };
        // The teardown list is built by a factory, so each Start or Stop call receives fresh
        // steps.
        var steps = () => (IReadOnlyList<SessionTeardownStep>)[new("listener", () => tornDownNow = true)];

        Assert.False(session.Start(step("build"), step("notify"), step("begin"), steps));
        Assert.False(session.IsRunning);
        Assert.Equal(tornDown, tornDownNow);

        // The same session object starts cleanly after the failed attempt.
        Assert.True(session.Start(() => { }, () => { }, () => { }, steps));
        Assert.True(session.IsRunning);
    }

    [Fact]
    public void Stop_runs_every_step_even_when_one_or_the_log_throws()
    {
        // The log callback itself throws, so Stop must also survive a failure in its own logging.
        var session = new SessionLifecycle(_ => throw new Exception("log broken"));
        Assert.True(session.Start(() => { }, () => { }, () => { }, () => []));
        var ran = new List<string>();
        session.Stop(() =>
        [
            new("a", () => { ran.Add("a"); throw new InvalidOperationException(); }),
            new("b", () => ran.Add("b")),
        ]);
        // Step a throws before b runs, yet b still runs, and the order stays a then b.
        Assert.Equal(["a", "b"], ran);
        Assert.False(session.IsRunning);
    }
}
