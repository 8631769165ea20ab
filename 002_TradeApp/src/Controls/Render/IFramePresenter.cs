/*
 * Contract for a disposable holder of a drawn frame. BeginFrame hands out a SkiaSharp canvas and
 * EndFrame closes the frame. Read-only properties report the frame's size, whether a frame exists
 * or is new, and when it was published.
 */
using System;
using Avalonia.Platform;
using SkiaSharp;
using Avalonia.Skia;
using Avalonia.Rendering;
using Avalonia.Media;
using TradeApp.Controls.Render.Commands;
using System.Collections.Concurrent;
using Avalonia;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using TradeApp.Core.Enums;
using System.Reflection.Metadata;


namespace TradeApp.Controls.Render
{
    internal interface IFramePresenter : IDisposable
    {
        public int Width { get;  }
        public int Height { get; }
        public bool HasFrame { get;  }
        public long  Adapter { get; }

        public long PublishedFrame { get; }
        public bool HasNewFrame { get; }
        public long NewFramePublishedAt { get; }
        public bool NeedRepublish { get; }
        SKCanvas BeginFrame();

        void EndFrame();
        void MarkShown();

        /// <summary>
        /// Draws through Avalonia's ISkiaSharpApiLease, its handle for direct Skia access, at the
        /// given DPI, and returns a bool.
        /// </summary>
        bool Draw(ISkiaSharpApiLease lease, int renderDPI);
    }

}
