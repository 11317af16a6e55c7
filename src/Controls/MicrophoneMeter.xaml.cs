/*
 * Draws a horizontal level bar whose fill width is Level times the control's width. Level is
 * clamped to 0–1, and the width is recalculated on resize.
 */
using System.Windows;
using System.Windows.Controls;

namespace PishuVsluh.Controls;

public partial class MicrophoneMeter : UserControl
{
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(double), typeof(MicrophoneMeter), new PropertyMetadata(0.0, OnLevelChanged));
    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public MicrophoneMeter() => InitializeComponent();
    static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var meter = (MicrophoneMeter)d;
        // For example, a level of 0.25 on a 200-pixel control gives a 50-pixel fill, and 1.4 is
        // clamped to a full-width fill.
        meter.Fill.Width = meter.ActualWidth * Math.Clamp((double)e.NewValue, 0, 1);
    }
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Fill.Width = ActualWidth * Math.Clamp(Level, 0, 1);
    }
}
