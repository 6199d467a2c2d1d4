/*
 * Code-behind for a toast card. A click anywhere on the card runs the model's ActivateCommand
 * unless it came from a button inside the card. The detail tooltip opens only when the detail text
 * is taller than its MaxHeight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pelbezo.App.Services.Shell;

namespace Pelbezo.App.Views.Shell;

public partial class ToastView : UserControl
{
    public ToastView() => InitializeComponent();

    /// <summary>
    /// 整张卡片是点击目标
    /// </summary>
    private void OnCardClick(object sender, MouseButtonEventArgs e)
    {
        // 操作按钮有各自的 Command，冒泡上来时不应该再触发"打开全文"
        if (IsInsideButton(e.OriginalSource as Visual)) return;

        // Handled stops the click from bubbling further once the command ran.
        if (DataContext is ToastModel { ActivateCommand: { } cmd } && cmd.CanExecute(null))
        {
            cmd.Execute(null);
            e.Handled = true;
        }
    }

    // 只有明细被截断时才出提示
    private void OnDetailToolTipOpening(object sender, ToolTipEventArgs e)
    {
        // Marking the event handled cancels the tooltip.
        if (!IsDetailCut)
            e.Handled = true;
    }

    // 明细是否超出 MaxHeight 被截断
    internal bool IsDetailCut
    {
        get
        {
            // Before layout ActualWidth is zero, so nothing counts as cut.
            if (string.IsNullOrEmpty(DetailText.Text) || DetailText.ActualWidth <= 0)
                return false;

            // A detached copy with matching font settings, measured at the real width and
            // unlimited height, gives the full wrapped height.
            var measure = new TextBlock
            {
                Text = DetailText.Text,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = DetailText.FontFamily, FontSize = DetailText.FontSize,
                FontWeight = DetailText.FontWeight, LineHeight = DetailText.LineHeight,
                FlowDirection = DetailText.FlowDirection,
            };
            measure.Measure(new Size(DetailText.ActualWidth, double.PositiveInfinity));
            // The half-pixel margin absorbs layout rounding.
            return measure.DesiredSize.Height > DetailText.MaxHeight + 0.5;
        }
    }

    private bool IsInsideButton(Visual? source)
    {
        // Walks up only to this control, so buttons outside the card are ignored.
        for (var v = source; v is not null && v != this; v = VisualTreeHelper.GetParent(v) as Visual)
            if (v is ButtonBase) return true;
        return false;
    }
}
