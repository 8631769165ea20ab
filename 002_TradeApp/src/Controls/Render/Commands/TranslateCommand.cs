/*
 * Shifts a canvas origin by a fixed offset, either at once or later: Execute applies the stored
 * offsets to the canvas it is given, while Add applies the shift directly to a CanvasCommandList's
 * state canvas or appends a deferred command to a plain list.
 */
using SkiaSharp;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands
{
    public sealed class TranslateCommand : IRenderCommand
    {
        private readonly float dx;
        private readonly float dy;

        internal TranslateCommand(float x, float y)
        {
            dx = x;
            dy = y;
        }

        public void Execute(SKCanvas canvas)
        {
            canvas.Translate(dx, dy);
        }

        internal static void Add(List<IRenderCommand> res, float x, float y)
        {
            if (res is CanvasCommandList list)
            {
                // Without a state canvas, the shift is neither applied nor recorded.
                if (list.TryGetStateCanvas(out SKCanvas sc))
                {
                    sc.Translate(x, y);
                }
            }
            else
            {
                res.Add(new TranslateCommand(x, y));
            }
        }
    }
}
