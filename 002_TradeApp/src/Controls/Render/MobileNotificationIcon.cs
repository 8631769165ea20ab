/*
 * Loads one fixed SVG image, once, into a shared SKSvg and exposes it for drawing through
 * DrawSVGCommand. A caller can either append a draw command to an existing command list or get a
 * standalone command. Both methods forward the same position, size, paint and flag, so they differ
 * only in how the command is delivered.
 */
using System.Collections.Generic;
using System.IO;
using Svg.Skia;
using TradeApp.Controls.Render.Commands;

namespace TradeApp.Controls.Render {
    internal static class MobileNotificationIcon {
        /// <summary>
        /// A single instance is shared by every command these methods create, so the same parsed
        /// picture is referenced rather than reloaded for each draw.
        /// </summary>
        private static readonly SKSvg icon = new();

        static MobileNotificationIcon() {
            // The markup is encoded as UTF-8 into a memory stream for Load; the stream is disposed
            // when the static constructor ends.
            using var stream = new MemoryStream(
                System.Text.Encoding.UTF8.GetBytes(
                    "<svg width=\"20\" height=\"20\" viewBox=\"0 0 20 20\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M14.4216 14.7808C14.4213 16.2233 13.2516 17.3923 11.8089 17.3923H7.70642C6.26378 17.3923 5.09403 16.2233 5.09375 14.7808V5.20642C5.09375 3.76361 6.26361 2.59375 7.70642 2.59375H11.8089C13.2517 2.59375 14.4216 3.76361 14.4216 5.20642V14.7808Z M9.76677 13.3438C10.1883 13.3439 10.5303 13.6857 10.5303 14.1073C10.5303 14.5289 10.1883 14.8707 9.76677 14.8708H9.75634C9.33465 14.8708 8.9928 14.529 8.9928 14.1073C8.9928 13.6856 9.33465 13.3438 9.75634 13.3438H9.76677Z\" fill=\"white\" fill-rule=\"evenodd\"/><path d=\"M17.8587 4.46626C18.0575 4.2291 18.4111 4.19767 18.6485 4.39615C18.886 4.595 18.9174 4.94956 18.7186 5.18707L17.0798 7.14466L18.7186 9.10335C18.8929 9.31163 18.8929 9.61475 18.7186 9.82306L17.0787 11.7817L18.7186 13.7404C18.9174 13.978 18.886 14.3326 18.6485 14.5314C18.4111 14.7298 18.0575 14.6984 17.8587 14.4612L15.9175 12.1422C15.7434 11.934 15.7435 11.6307 15.9175 11.4224L17.5563 9.46266L15.9175 7.50507C15.7432 7.29674 15.7432 6.99257 15.9175 6.78425L17.8587 4.46626Z\" fill=\"white\"/></svg>"));
            icon.Load(stream);
        }

        /// <summary>
        /// The true argument matches the one passed in CreateCommand, so both paths draw the icon
        /// the same way.
        /// </summary>
        internal static void Add(List<IRenderCommand> res, float x, float y, int size, SkiaSharp.SKPaint paint) => DrawSVGCommand.Add(res, icon, x, y, size, true, paint);

        internal static DrawSVGCommand CreateCommand(float x, float y, int size, SkiaSharp.SKPaint paint) => new(icon, x, y, size, true, paint);
    }
}
