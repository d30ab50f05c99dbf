/*
 * Controls starting and stopping a session through one IsRunning flag. Start runs build, sets the
 * flag, then calls notifyStarted and beginWork. If either of those throws, the caller's teardown
 * steps run and the flag is cleared again. Stop runs the same teardown only while the flag is set.
 * Teardown goes on past a failing step, and exceptions from the log sink are swallowed.
 */
using System;
using System.Collections.Generic;

namespace HikariDenwaPbx;

public sealed record SessionTeardownStep(string Name, Action Run);

public sealed class SessionLifecycle(Action<string> log)
{
    private readonly Action<string> _log = log;

    /// <summary>
    /// 始動停止。
    /// </summary>
    public bool IsRunning { get; private set; }

    public bool Start(
        Action build,
        Action notifyStarted,
        Action beginWork,
        Func<IReadOnlyList<SessionTeardownStep>> teardownSteps)
    {
        // 重複呼び出しを防ぐため。
        if (IsRunning)
        {
            // A second Start while running reports success and calls none of the callbacks.
            return true;
        }

        try
        {
            // If build throws, IsRunning is still false and no teardown runs, so build must not
            // leave anything that needs cleanup.
            build();
        }
        catch (Exception ex)
        {
            Log($"[開始] 失敗しました({ex.GetType().Name}: {ex.Message})。");
            return false;
        }

        // 走行状態をここで印す。
        IsRunning = true;

        try
        {
            notifyStarted();
            beginWork();
            return true;
        }
        catch (Exception ex)
        {
            Log($"[開始] 失敗しました({ex.GetType().Name}: {ex.Message})。作りかけの待受を片付けて、停止中へ戻します。");

            RunTeardown(teardownSteps, "[開始] 片付けが終わりました。原因を取り除いてから、もう一度「開始」を押せます。");
            return false;
        }
    }

    public void Stop(Func<IReadOnlyList<SessionTeardownStep>> teardownSteps)
    {
        if (!IsRunning)
        {
            return;
        }

        RunTeardown(teardownSteps, "[停止] SIP待受・REGISTERを停止しました。");
    }
    
    private void RunTeardown(Func<IReadOnlyList<SessionTeardownStep>> teardownSteps, string completedMessage)
    {
        try
        {
            // The step list is requested only when teardown begins. If producing it throws, the
            // outer catch logs the error, and the finally block still clears IsRunning before the
            // completion message is logged.
            foreach (var step in teardownSteps())
            {
                try
                {
                    step.Run();
                }
                catch (Exception stepEx)
                {
                    Log($"[停止] 片付けの途中で失敗しました({step.Name}: {stepEx.GetType().Name}: {stepEx.Message})。残りの片付けを続けます。");
                }
            }
        }
        catch (Exception setupEx)
        {
            Log($"[停止] 片付けの手順を用意できませんでした({setupEx.GetType().Name}: {setupEx.Message})。");
        }
        finally
        {
            IsRunning = false;
        }
        
        Log(completedMessage);
    }

    private void Log(string message)
    {
        try
        {
            _log(message);
        }
        catch
        {
        }
    }
}
