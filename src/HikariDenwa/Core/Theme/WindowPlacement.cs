using System.Windows;

namespace HikariDenwa.Core.Theme;

public static class WindowPlacement
{
    /// <summary>
    /// デスクトップの作業領域（タスクバーを除く）の中央に置く。Width/Height が決まっている窓に使う。
    /// </summary>
    public static void CenterOnWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // A window larger than the work area is pinned to its top-left, so the title bar stays on screen.
        window.Left = area.Left + Math.Max(0, (area.Width - window.Width) / 2);
        window.Top = area.Top + Math.Max(0, (area.Height - window.Height) / 2);
    }
}
