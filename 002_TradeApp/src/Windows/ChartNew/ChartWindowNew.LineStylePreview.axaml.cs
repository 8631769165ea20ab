/*
 * Builds a small preview of three line styles: solid, dashed and dotted rows, each shown or hidden
 * by a binding. BuildLineStylePreview makes each row with CreateLineRow and fills it with shapes
 * from CreateLineSegment.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using TradeApp.Controls.Render;

namespace TradeApp.Windows.ChartNew;

public partial class ChartWindowNew : UserControl, IRenderObject, IDisposable
{
    private static Control BuildLineStylePreview()
    {
        // Panel lays its children over each other, so any visible rows share this 10-unit strip.
        var root = new Panel { Height = 10d };

        var solidRow = CreateLineRow("IsSolid");
        root.Children.Add(solidRow);
        solidRow.Children.Add(CreateLineSegment(new Rectangle(), 54d, 2d));

        var dashedRow = CreateLineRow("IsDashed");
        root.Children.Add(dashedRow);
        // Four 12-wide dashes, each with a 2-unit left margin, span 56 units, the same as the
        // solid line's 54 plus 2.
        for (var index = 0; index < 4; index++)
        {
            dashedRow.Children.Add(CreateLineSegment(new Rectangle(), 12d, 2d));
        }

        var dottedRow = CreateLineRow("IsDotted");
        root.Children.Add(dottedRow);
        // Fourteen dots of 2 plus a 2-unit margin also span 56 units.
        for (var index = 0; index < 14; index++)
        {
            dottedRow.Children.Add(CreateLineSegment(new Ellipse(), 2d, 2d));
        }

        return root;
    }

    private static StackPanel CreateLineRow(string visibilityPath)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The binding has no source, so the path resolves against the row's inherited DataContext.
        row.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return row;
    }

    private static Shape CreateLineSegment(Shape segment, double width, double height)
    {
        segment.Margin = new Thickness(2d, 0d, 0d, 0d);
        segment.Bind(Shape.FillProperty, segment.GetResourceObservable("icon_1_brush"));
        segment.Width = width;
        segment.Height = height;
        return segment;
    }
}
