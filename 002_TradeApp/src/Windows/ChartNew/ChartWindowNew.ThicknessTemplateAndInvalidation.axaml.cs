/*
 * Supplies the chart window's template for line-thickness items: a short bar drawn as tall as the
 * item's thickness, next to a pixel label. It also holds a delayed refresh that waits for the
 * invalidate flag to clear, then queues the bar update on the UI thread.
 */
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Threading.Tasks;

namespace TradeApp.Windows.ChartNew;
using Avalonia.Controls;
using TradeApp.Controls.Render;

public partial class ChartWindowNew : UserControl, IRenderObject, IDisposable
{
    private static readonly FuncDataTemplate<object> LineThicknessItemTemplate = new FuncDataTemplate<object>((_, nameScope) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        var lineGraphic = new Border
        {
            Name = "LineGraphic",
            Width = 15
        };
        // Registering through the name scope lets name lookups inside the template find the bar;
        // the null check skips this when no scope is given.
        nameScope?.Register("LineGraphic", lineGraphic);
        // The bar's height equals the item's thickness, so each entry previews its own line width.
        lineGraphic.Bind(Layoutable.HeightProperty, new Binding("Thickness"));
        lineGraphic.Bind(Border.BackgroundProperty, lineGraphic.GetResourceObservable("icon_1_brush"));
        lineGraphic.VerticalAlignment = VerticalAlignment.Center;
        lineGraphic.CornerRadius = new CornerRadius(1);
        panel.Children.Add(lineGraphic);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(4, 0, 0, 0)
        };
        // For example, a thickness of 3 renders as "3px".
        label.Bind(TextBlock.TextProperty, new Binding("Thickness") { StringFormat = "{0}px" });
        panel.Children.Add(label);

        return panel;
    });

    private async Task Invalidater() {
        await Task.Delay(1000).ConfigureAwait(false);
        // The deadline caps the polling at 2000 ms, so the update runs at most about three seconds
        // after the call, even if the flag never clears.
        long nullInvalidateTime = Environment.TickCount64 + 2000;
        while (IsInvalidate && Environment.TickCount64 < nullInvalidateTime) {
            await Task.Delay(1).ConfigureAwait(false);
        }
        // Because of ConfigureAwait(false), the code here may run off the UI thread, so UpdateBar
        // is posted to the UI dispatcher.
        Dispatcher.UIThread.Post(UpdateBar);
    }
}
