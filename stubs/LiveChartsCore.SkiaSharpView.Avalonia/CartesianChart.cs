// Stand-in for LiveChartsCore.SkiaSharpView.Avalonia's CartesianChart (the served release is built for
// Avalonia 11): a control with only the members the terminal calls. LiveChartsCore.SkiaSharpView's
// in-memory chart measures and draws the axes and series; each frame is recorded on the UI thread and
// played on the control's Skia canvas. The pointer events are the control's own (Avalonia's).
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

public class CartesianChart : Control
{
    private readonly SKCartesianChart _chart = new() { Background = SKColors.Transparent };

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => _chart.XAxes;
        set { _chart.XAxes = value; InvalidateVisual(); }
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => _chart.YAxes;
        set { _chart.YAxes = value; InvalidateVisual(); }
    }

    public IEnumerable<ISeries> Series
    {
        get => _chart.Series;
        set { _chart.Series = value; InvalidateVisual(); }
    }

    public Paint? TooltipBackgroundPaint
    {
        get => _chart.TooltipBackgroundPaint;
        set => _chart.TooltipBackgroundPaint = value;
    }

    public Paint? TooltipTextPaint
    {
        get => _chart.TooltipTextPaint;
        set => _chart.TooltipTextPaint = value;
    }

    public LvcPointD ScalePixelsToData(LvcPointD point, int xAxisIndex = 0, int yAxisIndex = 0)
        => _chart.ScalePixelsToData(point, xAxisIndex, yAxisIndex);

    public IEnumerable<ChartPoint> GetPointsAt(LvcPointD point, FindingStrategy strategy = FindingStrategy.Automatic, FindPointFor findPointFor = FindPointFor.HoverEvent)
        => _chart.GetPointsAt(point, strategy, findPointFor);

    public override void Render(global::Avalonia.Media.DrawingContext context)
    {
        base.Render(context);
        var bounds = new Rect(Bounds.Size);
        // A transparent fill makes the whole area take the pointer.
        context.FillRectangle(Brushes.Transparent, bounds);
        if (bounds.Width < 1 || bounds.Height < 1) return;

        _chart.Width = (int)bounds.Width;
        _chart.Height = (int)bounds.Height;
        using var recorder = new SKPictureRecorder();
        _chart.DrawOnCanvas(recorder.BeginRecording(new SKRect(0, 0, _chart.Width, _chart.Height)));
        context.Custom(new DrawOperation(bounds, recorder.EndRecording()));
    }

    /// <summary>Plays one recorded frame on the Skia canvas of the compositor.</summary>
    private sealed class DrawOperation(Rect bounds, SKPicture picture) : ICustomDrawOperation
    {
        public Rect Bounds => bounds;
        public bool HitTest(Point p) => bounds.Contains(p);
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose() => picture.Dispose();

        public void Render(ImmediateDrawingContext context)
        {
            if (context.TryGetFeature<ISkiaSharpApiLeaseFeature>() is not { } feature) return;
            using var lease = feature.Lease();
            lease.SkCanvas.DrawPicture(picture);
        }
    }
}
