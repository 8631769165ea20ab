using SkiaSharp;
using TradeApp.Controls.Render.Commands;

namespace TradeApp.Tests.Controls;

/// <summary>
/// The open-interest area of the chart is drawn as the region between its line and the bottom.
/// </summary>
public class DrawAreaCommandTests
{
    [Fact]
    public void TheAreaIsFilledBelowTheLineOnly()
    {
        using var bitmap = new SKBitmap(40, 40);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        var commands = new List<IRenderCommand>();
        // A line falling from (0,10) to (40,30), filled down to y = 40.
        DrawAreaCommand.Add(commands, [new SKPoint(0, 10), new SKPoint(40, 30)], 10, 40, SKColors.Red, SKColors.Blue, 1);

        Assert.Single(commands);
        commands[0].Execute(canvas);

        Assert.NotEqual(0, bitmap.GetPixel(10, 30).Alpha);   // below the line
        Assert.Equal(0, bitmap.GetPixel(30, 5).Alpha);       // above the line
    }
}
