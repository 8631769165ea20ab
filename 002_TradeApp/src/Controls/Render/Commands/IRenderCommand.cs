/*
 * One drawing step that paints itself onto a given SkiaSharp canvas.
 */
using SkiaSharp;

namespace TradeApp.Controls.Render.Commands
{
    public interface IRenderCommand
    {
        void Execute(SKCanvas canvas);
    }
}
