using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HikariDenwa.Core.Theme;

/// <summary>
/// 状態を色で示す添付プロパティ。帯(Border)は背景、ランプ(Shape)は塗り、文字(TextBlock)は文字色になる。
/// </summary>
public static class StatusProps
{
    // The default is no member, so that a first SetState of Idle still counts as a change and paints.
    public static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(StatusState), typeof(StatusProps), new PropertyMetadata((StatusState)(-1), OnStateChanged));

    public static StatusState GetState(DependencyObject element) => (StatusState)element.GetValue(StateProperty);

    public static void SetState(DependencyObject element, StatusState state) => element.SetValue(StateProperty, state);

    private static void OnStateChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        var brush = BrushFor((StatusState)e.NewValue);
        switch (element)
        {
            // The band holds a lamp and text in the same colour, so it gets a pale tint of it to
            // keep them visible.
            case Border border: border.Background = brush is null ? null : new SolidColorBrush(brush.Color) { Opacity = 0.25 }; break;
            case Shape shape: shape.Fill = brush; break;
            case TextBlock text: text.Foreground = brush; break;
        }
    }

    // null (back to no colour) only for a cleared value, which is the default and no member.
    private static SolidColorBrush? BrushFor(StatusState state) => state switch
    {
        StatusState.Idle => Brushes.Gray,
        StatusState.Ringing => Brushes.DarkOrange,
        StatusState.Talking => Brushes.RoyalBlue,
        StatusState.Ok => Brushes.ForestGreen,
        StatusState.Warn => Brushes.Goldenrod,
        StatusState.Error => Brushes.Crimson,
        StatusState.Info => Brushes.DarkCyan,
        _ => null,
    };
}
