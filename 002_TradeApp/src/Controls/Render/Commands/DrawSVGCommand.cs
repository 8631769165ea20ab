/*
 * Draws an SVG's picture scaled so that its width becomes `scale` canvas units, either directly on
 * a CanvasCommandList's canvas or through a queued command. The picture's origin is placed at (x,
 * y), or its centre is placed there when isCenter is set. All transforms are undone afterwards.
 */
using SkiaSharp;
using Svg.Skia;
using System.Collections.Generic;

namespace TradeApp.Controls.Render.Commands;

sealed class DrawSVGCommand : IRenderCommand {
    readonly SKSvg svg;
    readonly float x;
    readonly float y;
    readonly bool isCenter;
    readonly int scale;
    readonly SKPaint? paint;

    internal DrawSVGCommand(SKSvg svg, float x, float y, int scale, bool isCenter = false, SKPaint? skPaint = null) {
        this.svg = svg;
        this.x = x;
        this.y = y;
        this.scale = scale;
        this.isCenter = isCenter;
        this.paint = skPaint;
    }

    public void Execute(SKCanvas canvas) => Draw(canvas, svg, x, y, scale, isCenter, paint);

    internal static void Add(List<IRenderCommand> res, SKSvg svg, float x, float y, int scale, bool isCenter = false, SKPaint? skPaint = null) {
        if (res is CanvasCommandList cl) {
            if(cl.TryGetCanvas(out SKCanvas? canvas)) {
                Draw(canvas, svg, x, y, scale, isCenter, skPaint);
            }
            return;
        }
        res.Add(new DrawSVGCommand(svg, x, y, scale, isCenter, skPaint));
    }

    internal static void Draw(SKCanvas canvas, SKSvg svg, float x, float y, int scale, bool isCenter = false, SKPaint? skPaint = null) {
        SKPicture? picture = svg.Picture;
        // If the SVG has no picture, nothing is drawn.
        if (picture == null) {
            return;
        }

        // Saving and restoring the canvas state keeps the translate and scale from affecting later
        // drawing.
        int saveCount = canvas.Save();

        float svgWidth = picture.CullRect.Width;
        // For example, a scale of 24 and a picture width of 48 give a ratio of 0.5.
        float ratio = scale / svgWidth;
        
        // The translation comes before scaling, so x and y are in unscaled canvas units. The
        // centring shift is applied after scaling, in picture units, which moves the picture's
        // midpoint onto (x, y).
        canvas.Translate(x, y);
        canvas.Scale(ratio);
        
        if (isCenter) {
            canvas.Translate(-picture.CullRect.MidX, -picture.CullRect.MidY);            
        }        
        canvas.DrawPicture(picture, skPaint);
        canvas.RestoreToCount(saveCount);
    }
}
