/*
 * A queued marker command that draws nothing and is appended only to lists that are not a
 * CanvasCommandList.
 */
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands;

public sealed class FullRefreshCommand : IRenderCommand
{
    public void Execute(SKCanvas canvas) { }

    internal static void Add(List<IRenderCommand> res)
    {
        if (res is not CanvasCommandList)
        {
            res.Add(new FullRefreshCommand());
        }
    }
}
