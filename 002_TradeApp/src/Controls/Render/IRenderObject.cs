/*
 * Contract for an element drawn in layers. The background and middle builders each return a list
 * of render commands for a rectangle, and the special builder returns command lists keyed by a
 * byte. The Update methods take such lists back along with a force flag, and NeedRender,
 * NeedMiddleRender and NeedSpecialRender expose which layers want work. The object also carries
 * its RenderThread, size, DPI and visibility state, plus PrepareLayers and PresentLayers calls
 * that take a GpuRenderContext.
 */
using SkiaSharp;
using TradeApp.Controls.Render.Commands;
using System.Collections.Generic;
using System.Drawing;

using Avalonia.Media;
using Avalonia;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TradeApp.Core.Interfaces;

using System.Collections.Concurrent;
using TradeApp.Core.Enums.HotKeys;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.InteropServices.Marshalling;
using TradeApp.Core.Configuration;
using Google.Protobuf.WellKnownTypes;
using Avalonia.Controls;
using SkiaSharp;
using System.Numerics;
using static System.Formats.Asn1.AsnWriter;
using System.Reactive.Disposables;
using System.Threading.Tasks.Dataflow;
using DynamicData;
using Avalonia.Input;
using TradeApp.Core;
using Avalonia.Controls.Primitives;
using System.Runtime.CompilerServices;
using System.Threading.RateLimiting;
using TradeApp.Core.Extensions;


namespace TradeApp.Controls.Render
{
    public interface IRenderObject
    {
        int RenderDPI { get; }
        long HandlefFramesPerSecondAllElements{ get; set; }
        double RenderWidth { get; }
        RenderInfo Info { get; set; }
        double RenderHeight { get; }
        bool IsDisposing { get; }
        bool IsNotVisible { get; }
        bool IsEmpty { get; } //данные готовы или нет //элемент готов или нет
        bool IsInvalidate { get; set; }
        RenderThread RenderThread { get; set; }
        Rectangle RenderRect { get; set; }
        bool FullFPS { get; }
        bool KeepCompositorActive { get; }

        bool IsWaitUpdate { get; }

        bool NeedCalculateForeground { get; set; }
        bool UseSpecialLayer { get; }

        int[] SpecialLayers { get; }
        public bool NeedRender();
        public bool NeedSpecialRender();
        public bool NeedMiddleRender();
        List<IRenderCommand> RenderBackgound(System.Drawing.Rectangle rectangleRender);
        List<IRenderCommand> RenderMiddle(System.Drawing.Rectangle rectangleRender);
        /// <summary>
        /// Unlike the two list builders, this one returns lists keyed by a byte, one per special
        /// layer, in the same shape SpecialUpdate takes back.
        /// </summary>
        Dictionary<byte, List<IRenderCommand>> RenderSpecial(System.Drawing.Rectangle rectangleRender);
        void RenderCustom(Avalonia.Media.ImmediateDrawingContext drawingContext, Avalonia.Vector effectiveSize);
        int GetTimedRenderDelay();
        void WakeCompositor();
        void OnCompositorChanged();
        void PrepareLayers(GpuRenderContext gpu);

        void PresentLayers(GpuRenderContext gpu);
        /// <summary>
        /// The background and middle update calls carry a handled-frame count with the commands;
        /// SpecialUpdate carries none.
        /// </summary>
        void BackUpdate(int handledFrames, List<IRenderCommand> commands, bool force);
           void MiddleUpdate(int handledFrames, List<IRenderCommand> commands, bool force);
        void SpecialUpdate(Dictionary<byte, List<IRenderCommand>> commands, bool force);
        /// <summary>
        /// Called before the layer builders with which layers are due; true means new options, for
        /// which the background and middle layers are built, false that only the special layers are.
        /// </summary>
        bool BeforeRender(bool needBack, bool needMiddle);
        /// <summary>
        /// Receives a frame rate plus tick counts for the background, middle and special layers.
        /// </summary>
        void SetAdditionalInfo(int fps, int backTicks, int middleTicks, int specialTicks);
    }
}
