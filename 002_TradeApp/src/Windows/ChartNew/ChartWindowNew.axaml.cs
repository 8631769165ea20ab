/*
 * Drives how a chart control draws: it decides each frame whether the background, middle and
 * special layers must be rebuilt, builds their command lists through RootArea, and either draws a
 * loading spinner or composites the layer surfaces with labels, crosshair and foreground. There
 * are two paths. With a GPU render thread, the commands draw straight onto GPU surfaces,
 * PrepareLayers recreates those surfaces and PresentLayers redraws presenter frames that
 * RenderCustom then shows. Without one, BackUpdate, MiddleUpdate and the special queue collect
 * commands under locks, and RenderCustom runs them on its own surfaces (ApplyPendingCommands)
 * before drawing. Shared flags such as NeedUpdateSize, hasRenderedData and
 * renderStackReleasePending carry requests between these paths; visibility, theme, floating-panel
 * and pointer handlers feed the same flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Interactivity;
using EnumsNET;
using ReactiveUI;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using Svg.Skia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Controls.Render.Recording;
using TradeApp.Core;
using TradeApp.Core.Data;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Elements;
using TradeApp.Windows.ChartNew.Indicators;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Enums;
using System.Globalization;
using System.Threading.Tasks;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem;
using Rectangle = System.Drawing.Rectangle;
namespace TradeApp.Windows.ChartNew;

public partial class ChartWindowNew : UserControl, IRenderObject, IDisposable
{
    // The queued background and middle commands, each under its lock.
    private readonly Lock BackAdd = new();
    private readonly Lock MiddleAdd = new();
    /// <summary>
    /// Background commands waiting to run, guarded by BackAdd: BackUpdate appends,
    /// ApplyPendingCommands runs and clears them, and the loading path in RenderCustom drops them.
    /// </summary>
    private readonly List<IRenderCommand> VTopSurface = new();
    // Records a special layer on the no-draw canvas before a GPU surface is made for it.
    private CanvasCommandList? specialLayerProbe;
    /// <summary>
    /// Set when the GPU context changes; it makes the next GetRenderOptions call rebuild
    /// everything, and it is kept if that call yields no options.
    /// </summary>
    private bool needForceUpdate;
    /// <summary>
    /// Set by RenderCustom on the GPU path when data disappears, so that PrepareLayers releases the
    /// surfaces on the render thread owning that GPU context.
    /// </summary>
    private bool renderStackReleasePending;
    /// <summary>
    /// Marks the main presenter frame (and overlayPresenterDirty the overlay frame) for a redraw in
    /// PresentLayers.
    /// </summary>
    private bool presenterDirty;
    private bool overlayPresenterDirty;
    /// <summary>
    /// True once a frame drew data layers; leaving that state releases the render stack, and
    /// BeforeRender checks it during a resize without a GPU.
    /// </summary>
    private bool hasRenderedData;
    /// <summary>
    /// Hidden tabs stay unrendered even when UpdateRenderVisibility is asked to show them.
    /// </summary>
    private bool isTabHidden;
    /// <summary>
    /// Makes ReturnToSourceWindow act only once.
    /// </summary>
    private bool exitStatus;
    /// <summary>
    /// Throttles CalculateAdditionalData to at most once per second of wall clock.
    /// </summary>
    private DateTime lastRun;
    // The whole seconds to the next bar and the text last written for them.
    private long time;
    private string? lastTimeRounded;
    // The loading spinner's clock and angle.
    private float timer;
    private float spinnerAngle;

    /// <summary>
    /// Multiplier from 96-DPI layout units to device pixels, for example RenderDPI 144 gives 1.5.
    /// </summary>
    private double DPIScale => RenderDPI / 96.0;

    /// <summary>
    /// Refreshes layout, countdown text and render options; it returns true only when the new
    /// options are a key frame or new data arrived, that is, when background and middle must be
    /// rebuilt.
    /// </summary>
    public bool BeforeRender(bool needBack, bool needMiddle)
    {
        var viewModel = ViewModel;
        if (viewModel?.Symbol == null || viewModel?.Klines.HistotyLoaded != true)
            return false;
        // Without a GPU the compositor showing the chart makes the surfaces of a new size and builds
        // every layer on them itself (RenderCustom); until then the render thread builds none.
        if (NeedUpdateSize && hasRenderedData && Info?.Gpu == null && RenderThread?.IsCurrentThread == true)
            return false;

        // A synced layout change that altered the plots needs a full plot update; otherwise only
        // the surfaces must be resized.
        var syncSetBounds = viewModel.ApplySyncedLayout(out var plotsChanged);
        if (syncSetBounds)
        {
            if (plotsChanged)
                NeedUpdatePlots = true;
            else
                NeedUpdateSize = true;
        }
        if (NeedUpdatePlots)
        {
            RootArea.UpdatePlots();
            NeedUpdatePlots = false;
        }
        if (ProgramCore.ConfigManager.Chart.ShowTimeToNext && viewModel.Symbol != null)
        {
            // Local clock corrected by the exchange time offset, in milliseconds.
            var ms = TradingCore.GetFastUnixTimeMs() + (viewModel.Symbol.Owner.TimeSyncer?.OffsetMs ?? 0);
            long unixPrice;
            // Month lengths vary, so the bar end comes from ShiftTime rather than from arithmetic
            // on a fixed length.
            if (viewModel.TimeFrame == KlineIntervalType.OneMonth)
                unixPrice = KlineIntervalTypeUtility.ShiftTime(viewModel.TimeFrame, ms, 1) / 1000;
            else
            {
                // Floor to the bar start and add one interval, in seconds. For a 60-second frame
                // with ms = 1,000,030,500 this gives 1,000,030, then 1,000,020 and then 1,000,080;
                // the bar ends at 1,000,080,000 ms, 49,500 ms away.
                unixPrice = ms / 1000;
                if (viewModel.TimeFrame == KlineIntervalType.OneWeek)
                    unixPrice -= 4 * 24 * 60 * 60; // the epoch starts on a Thursday, shift so weeks start on Monday
                unixPrice /= (int)viewModel.TimeFrame;
                unixPrice *= (int)viewModel.TimeFrame;
                if (viewModel.TimeFrame == KlineIntervalType.OneWeek)
                    unixPrice += 4 * 24 * 60 * 60;
                unixPrice += (int)viewModel.TimeFrame;
            }
            unixPrice *= 1000;

            var leftTime = unixPrice - ms;
            // Caps the wait at one bar length, measured back from the bar end with ShiftTime.
            leftTime = Math.Min(leftTime, unixPrice - KlineIntervalTypeUtility.ShiftTime(viewModel.TimeFrame, unixPrice, -1));
            long roundedLeft = leftTime / 1000;
            // The text is rebuilt when the whole second changes or when TimeToNext no longer holds
            // the string written here; for example, 49,500 ms left becomes 49 and "00:49".
            if (roundedLeft != time || !ReferenceEquals(viewModel.TimeToNext, lastTimeRounded))
            {
                var old = viewModel.TimeToNext;
                // Format to time string with days if needed
                var timeSpan = TimeSpan.FromMilliseconds(leftTime);
                var format = @"mm\:ss";
                if (leftTime >= TimeFrameUtility.OneDayInMs) // 24 hour
                    format = @"dd\.hh";
                else if (leftTime > TimeFrameUtility.OneHourInMs) // >1 hour
                    format = @"hh\:mm\:ss";
                viewModel.TimeToNext = timeSpan.ToString(format, CultureInfo.InvariantCulture);
                time = roundedLeft;
                lastTimeRounded = viewModel.TimeToNext;
                // Labels are redrawn only when the visible text actually changed.
                if (!string.Equals(viewModel.TimeToNext, old, StringComparison.Ordinal))
                    NeedUpdateLabels = true;
            }
        }
        
        // No kline has arrived yet, so only the foreground can be refreshed.
        if (viewModel.Klines.LastDate == long.MinValue)
        {
            NeedCalculateForeground = true;
            return false;
        }

        if (viewModel.NeedUpdateData || middleRequest.IsPending || NeedUpdateSize || NeedKeyFrame || Options == null)
        {
            // Any data, size or key-frame change makes every cached command list stale before the
            // new options are built; the data flag is taken for these options.
            var newData = viewModel.NeedUpdateData;
            viewModel.NeedUpdateData = false;
            ClearCaches();

            var needForceUpdateBefore = needForceUpdate;
            needForceUpdate = false;

            // A resize or a forced update asks the view model for full options rather than
            // incremental ones.
            Options = viewModel.GetRenderOptions(NeedUpdateSize || needForceUpdateBefore);
            if (Options == null)
            {
                // Keep the forced update so it is retried on the next render pass.
                needForceUpdate |= needForceUpdateBefore;
                NeedCalculateForeground = true;
                return false;
            }

            var now = DateTime.Now;
            // Extra label and indicator data is recalculated at most once per second, whatever the
            // frame rate.
            if (now - lastRun >= TimeSpan.FromSeconds(1))
            {
                var (updateLabels, updateIndicators) = RootArea.CalculateAdditionalData(Options);

                NeedUpdateIndicators |= updateIndicators;
                NeedUpdateLabels |= updateLabels;
                lastRun = now;
            }

            return Options.IsKeyFrame || newData;
        }

        return false;
    }

    /// <summary>
    /// Builds the background commands; on a GPU surface they draw immediately, otherwise the
    /// returned list is queued through BackUpdate.
    /// </summary>
    public List<IRenderCommand> RenderBackgound(Rectangle rectangleRender)
    {
        var oldBackList = GetCommandsList(Info?.BackSurface, false, ref backgroundCommandList);
        if (ViewModel == null)
            return oldBackList;

        RootArea.UpdateBounds();

        var options = Options;

        // RootArea builds in 96-DPI units, so the commands are wrapped in a save, a scale by
        // DPIScale and a restore.
        if (RenderDPI != 96)
        {
            var saveState = TradeApp.Controls.Render.Commands.SaveCommand.Add(oldBackList);
            TradeApp.Controls.Render.Commands.ScaleCommand.Add(oldBackList, (float)DPIScale);
            RootArea.BuildBackground(ref oldBackList, options);
            TradeApp.Controls.Render.Commands.RestoreCommand.Add(oldBackList, saveState);
        }
        else
        {
            RootArea.BuildBackground(ref oldBackList, options);
        }

        backgroundRequest.Complete();
        return oldBackList;
    }

    /// <summary>
    /// Middle-layer counterpart of RenderBackgound, with the same DPI wrapping and the same two
    /// destinations for its commands.
    /// </summary>
    public List<IRenderCommand> RenderMiddle(Rectangle rectangleRender)
    {
        var middleList = GetCommandsList(Info?.MiddleSurface, false, ref middleCommandList);
        if (ViewModel == null)
            return middleList;

        var middleNeedsScaling = RenderDPI != 96;
        var options = Options;
        if (middleNeedsScaling)
        {
            var ss = TradeApp.Controls.Render.Commands.SaveCommand.Add(middleList);
            TradeApp.Controls.Render.Commands.ScaleCommand.Add(middleList, (float)DPIScale);
            RootArea.BuildMiddle(ref middleList, options);
            TradeApp.Controls.Render.Commands.RestoreCommand.Add(middleList, ss);
        }
        else
        {
            RootArea.BuildMiddle(ref middleList, options);
        }

        middleRequest.Complete();
        return middleList;
    }

    /// <summary>
    /// Builds the five special layers, each keyed by a byte and passed its own dirty flag: 3
    /// buttons and labels, 4 indicators, 0 levels, 1 trades, 2 drawings.
    /// </summary>
    public Dictionary<byte, List<IRenderCommand>> RenderSpecial(Rectangle rectangleRender)
    {
        var specialLists = new Dictionary<byte, List<IRenderCommand>>();

        var options = Options;
        if (options == null)
            return specialLists;
        if (ViewModel == null)
            return specialLists;

        PrepareSpecialContent(3, NeedUpdateLabels || NeedUpdateButtons, ref specialLists, options,
            RootArea.BuildButtonsLayer);

        PrepareSpecialContent(4, NeedUpdateIndicators, ref specialLists, options,
            RootArea.BuildIndicatorsLayer);

        PrepareSpecialContent(0, NeedUpdateLevels, ref specialLists, options,
            RootArea.BuildLevelsLayer);

        PrepareSpecialContent(1, NeedUpdateTrades, ref specialLists, options,
            RootArea.BuildTradesLayer);

        PrepareSpecialContent(2, NeedUpdateDrawings, ref specialLists, options,
            RootArea.BuildDrawingsLayer);

        return specialLists;
    }

    public void MiddleUpdate(int handledFrames,
        List<IRenderCommand> commands,
        bool force)
    {
        // A CanvasCommandList has already drawn onto the GPU surface, so there is nothing to
        // queue; only the wait flag and the request are settled.
        if (commands is CanvasCommandList)
        {
            IsWaitUpdate = true;
            middleRequest.Complete();
            return;
        }

        if (commands.Count == 0)
            return;

        MiddleAdd.Enter();
        IsWaitUpdate = true;
        // A forced update replaces commands still queued for the previous size or options instead
        // of appending after them.
        if (force)
            middleCommands.Clear();

        middleRequest.Complete();

        middleCommands.AddRange(commands);
        MiddleAdd.Exit();
    }

    /// <summary>
    /// Queues background commands for ApplyPendingCommands and records handledFrames as the frame
    /// count shown for all elements.
    /// </summary>
    public void BackUpdate(int handledFrames,
        List<IRenderCommand> commands,
        bool force)
    {
        if (commands is CanvasCommandList)
        {
            IsWaitUpdate = true;
            HandlefFramesPerSecondAllElements = handledFrames;
            return;
        }

        if (commands.Count == 0)
            return;

        BackAdd.Enter();

        IsWaitUpdate = true;
        // A leading FullRefreshCommand starts a new frame, so earlier queued commands are
        // discarded just as with force.
        if (commands.FirstOrDefault() is FullRefreshCommand || force)
            VTopSurface.Clear();

        VTopSurface.AddRange(commands);
        BackAdd.Exit();
        HandlefFramesPerSecondAllElements = handledFrames;
    }

    /// <summary>
    /// Unsubscribes every indicator, stops the render handler and theme events, gives up view model
    /// ownership and runs Cleanup on the thread pool.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        IsDisposing = true;
        foreach (var plot in RootArea.ChartArea.Plots)
        {
            foreach (var indicator in plot.Indicators)
            {
                indicator.UnSubscribe();
            }
        }

        // Stop custom render handler and unregister from recording
        RenderRecording.StopObject(this);
        customVisualHandler?.SendHandlerMessage(CustomVisualHandler.StopMessage);
        ProgramCore.ThemesManager.OnAppThemeChanged -= OnAppThemeChanged;
        ProgramCore.ThemesManager.OnChartThemeChanged -= ChartWindowNew_ThemeChanged;

        // Ownership is cleared only if this control still holds it, because ReturnToSourceWindow
        // may have handed the view model to another window.
        if (Equals(ViewModel?.OwnerControl, this))
            ViewModel!.OwnerControl = null;
        Task.Run(Cleanup);
    }

    public void RenderCustom(ImmediateDrawingContext drawingContext, Avalonia.Vector effectiveSize)
    {
        var renderThread = RenderThread; // Snapshot ref — handler can null RenderThread concurrently
        if (renderThread is null) return;
        FpsCounter.Update();
        var viewModel = ViewModel;
        // Disposing or hidden controls skip the frame entirely.
        if (IsDisposing || IsNotVisible) return;
        using var lease = drawingContext.TryGetFeature<Avalonia.Skia.ISkiaSharpApiLeaseFeature>()?.Lease();
        if (lease?.SkCanvas == null)
            return;
        // Without a view model the control shows whatever frame the presenter last held.
        if (viewModel == null)
        {
            var info3 = Info;
            if (info3 == null)
                return;
            info3.DrawPresenter(lease, RenderDPI);
            return;
        }

        // Frames wait until the render thread has set up its GPU.
        if (renderThread is {IsGpuInitialized: false}) return;
        var renderOnGpu = renderThread?.Gpu != null || Info?.Gpu != null;

        // On the path without a GPU the canvas lease's GrContext is tracked; a new one means every
        // surface must be made again.
        if (!renderOnGpu)
        {
            {
                if (grContext == null)
                {
                    grContext = lease.GrContext;
                }
                // A changed GrContext means the device was recreated: rebuild the surfaces.
                if (grContext != lease.GrContext)
                {
                    NeedUpdateSize = true;
                    grContext = lease.GrContext;
                }

                RenderThread.TryPurge(grContext);
            }
        }

        var info = Info;
        var root = RootArea.ChartArea.MainValueAxis;
        // True when there is nothing to chart yet: history not loaded, no options, no last bar, no
        // main axis, or a price range where MaxPrice is not above MinPrice; the spinner is drawn
        // instead.
        var useCandlesRender =
            viewModel.Klines.HistotyLoaded == false ||
            Options == null ||
            viewModel.Klines.LastDate <= 0 ||
            root == null ||
            root.MaxPrice <= root.MinPrice;

        if (info == null)
            return;

        var canvas = lease.SkCanvas;
        if (canvas == null)
            return;

        if (viewModel.Symbol == null)
        {
            // A control without a symbol shows only the cached theme background.
            canvas.Clear(backgroundColor);
            return;
        }

        // Background color write on every frame.
        canvas.Clear(ThemeSettings.Instance.Global.BackColor);

        IsInvalidate = true;
        if (useCandlesRender)
        {
            // Switching from data to loading releases the surfaces. On the GPU path the release is
            // left to the render thread through PrepareLayers; otherwise it happens here.
            if (hasRenderedData)
            {
                if (renderOnGpu)
                {
                    renderStackReleasePending = true;
                    RenderThread?.RequestRender();
                }
                else
                    DisposeRenderStack(info);

                hasRenderedData = false;
            }

            {
                // Queued commands belong to the old data and must not run when data returns.
                BackAdd.Enter();
                VTopSurface.Clear();
                BackAdd.Exit();

                MiddleAdd.Enter();
                middleCommands.Clear();
                MiddleAdd.Exit();

                specialCommandsLock.Enter();
                specialCommands.Clear();
                hasSpecialCommands = false;
                specialCommandsLock.Exit();
            }

            // Loading spinner
            var frameTimeSec = 0.016666668f;
            timer += frameTimeSec;
            spinnerAngle += frameTimeSec * 180f;

            canvas?.Clear(SKColors.Transparent);
            var layoutTopBranch = (float)base.Bounds.Width;
            var uiGroupHeight = (float)base.Bounds.Height;
            var center = new SKPoint(layoutTopBranch / 2f, uiGroupHeight / 2f);
            // Radius is 35% of the smaller side, up to 50; a 200x100 control gets 35.
            var outerRadiusSec = Math.Min(50f, Math.Min(layoutTopBranch, uiGroupHeight) * 0.35f);

            using var arcPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 4,
                StrokeCap = SKStrokeCap.Round,
                IsAntialias = true,
                Color = SKColors.DeepSkyBlue
            };

            // Sine mapped to 0..1, so the arc span swings between 30 and 330 degrees.
            var timeSec = (float)Math.Sin(timer * 2.5f) * 0.5f + 0.5f;
            var currentAngleDeg = spinnerAngle;
            var arcSpan = 30 + timeSec * 300;

            var arcBox = new SKRect(center.X - outerRadiusSec, center.Y - outerRadiusSec, center.X + outerRadiusSec, center.Y + outerRadiusSec);

            canvas?.Clear(ThemeSettings.Instance.Global.BackColor);
            canvas?.DrawArc(arcBox, currentAngleDeg, arcSpan, false, arcPaint);

            IsWaitUpdate = false;
            IsInvalidate = false;
        }
        else
        {
            hasRenderedData = true;
            if (renderOnGpu)
            {
                info.DrawPresenter(lease, RenderDPI);
            }
            else
            {
                // Without a GPU the surfaces are resized here under RenderLock, and every layer is
                // rebuilt against them in the same order PrepareLayers uses.
                if (NeedUpdateSize)
                {
                    try
                    {
                        info.RenderLock.Enter();
                        info.UpdateSize(grContext, RenderRect = new Rectangle(0, 0,
                            (int)RenderWidth, (int)RenderHeight), RenderDPI, true);
                // Peak estimate of surface memory: device width times height times 4 bytes, for
                // the back and middle surfaces plus each special layer. For 1000x500 at 96 DPI
                // with 5 special layers that is 14,000,000.
                _renderMax = Math.Max(_renderMax, (long)(RenderWidth * DPIScale) * (long)(RenderHeight * DPIScale) * 4 * (2 + SpecialLayers.Length));

                        RootArea.UpdateBounds();
                        // BeforeRender runs first so that the layers are built with options for
                        // the new size.
                        BeforeRender(true, true);
                        BackUpdate(0, RenderBackgound(RenderRect), true);
                        MiddleUpdate(0, RenderMiddle(RenderRect), true);
                        SpecialUpdate(RenderSpecial(RenderRect), true);
                        NeedUpdateSize = false;
                    }
                    finally
                    {
                        info.RenderLock.Exit();
                    }
                }

                // Queued commands run on the surfaces before they are drawn; surfaces hold device
                // pixels, so at RenderDPI 192 they are drawn at scale 0.5.
                ApplyPendingCommands(info);
                if (RenderDPI == 96)
                    DrawChartLayers(canvas, info, viewModel);
                else
                {
                    var saved = canvas.Save();
                    canvas.Scale(96f / RenderDPI);
                    DrawChartLayers(canvas, info, viewModel);
                    canvas.RestoreToCount(saved);
                }
            }

            // The symbol can be cleared while the frame is being drawn.
            if(ViewModel?.Symbol == null)
            {
                IsWaitUpdate = false;
                IsInvalidate = false;
                NeedCalculateForeground = false;
                return;
            }

            foreach (var axis in RootArea.ChartArea.Plots)
            {
                // Value axis labels are drawn straight onto the frame canvas each time, not cached
                // on a surface.
                axis.ValueAxis.InternalBuildLabels(canvas, Options);
            }

            var viewModelSync = viewModel.SyncCross;
            // While the pointer is over a panel, button or plot border, and whenever it is outside
            // the chart, the crosshair synced from another chart is shown; inside the chart this
            // control's own cross follows LastPosition.
            switch (LastHovered is TradeApp.Windows.ChartNew.Elements.PanelElement or IChartButton or TradeApp.Windows.ChartNew.Elements.PlotBorder)
            {
                case true:
                {
                    if (viewModelSync != null)
                        RootArea.ShowSyncCross(canvas, viewModelSync.CurrentTime, viewModelSync.CurrentPrice, viewModelSync.CurrentVolume);
                    break;
                }
                case false when InArea && viewModel.Symbol != null:
                    RootArea.ShowCross(canvas, LastPosition);
                    break;
                case false:
                {
                    if (viewModelSync != null)
                        RootArea.ShowSyncCross(canvas, viewModelSync.CurrentTime, viewModelSync.CurrentPrice, viewModelSync.CurrentVolume);
                    break;
                }
            }

            // The foreground is left out while a plot border is hovered.
            if (LastHovered is not TradeApp.Windows.ChartNew.Elements.PlotBorder)
            {
                RootArea.DrawForeground(canvas, Options);
            }

            // Layer 3 (buttons and labels) goes above the foreground; on the GPU path the overlay
            // presenter holds it.
            if (renderOnGpu)
            {
                info.DrawOverlayPresenter(lease, RenderDPI);
            }
            else
            {
                if (RenderDPI == 96)
                    canvas.DrawSurface(info.SpecialSurfaces[3], 0f, 0f);
                else
                {
                    var saved = canvas.Save();
                    canvas.Scale(96f / RenderDPI);
                    canvas.DrawSurface(info.SpecialSurfaces[3], 0f, 0f);
                    canvas.RestoreToCount(saved);
                }
            }

            // Hover cached overlays (drawn on top of panels, behind tooltips)
            if (LastHovered is IChartButton hoverBtn)
            {
                hoverBtn.DrawHovered(ViewModel, canvas);
            }

            IsWaitUpdate = false;
            IsInvalidate = false;
            NeedCalculateForeground = false;
        }
    }

    /// <summary>
    /// Returns the delay until the countdown to the next bar must be redrawn, or -1 when none is shown.
    /// </summary>
    public int GetTimedRenderDelay()
    {
        var viewModel = ViewModel;
        if (IsDisposing || viewModel?.Symbol == null ||
            !viewModel.Klines.HistotyLoaded || !ProgramCore.ConfigManager.Chart.ShowTimeToNext)
            return -1;

        // Wait until the next whole second
        var ms = TradingCore.GetFastUnixTimeMs() + (viewModel.Symbol.Owner.TimeSyncer?.OffsetMs ?? 0);

        return (int)(1000 - ms % 1000) + 1;
    }

    public void WakeCompositor() => customVisualHandler?.RequestWake();
    public void OnCompositorChanged() => OnCompositorChangedHandler();

    /// <summary>
    /// Releases pending render stacks and recreates the surfaces when the size or GPU context changed.
    /// </summary>
    public void PrepareLayers(GpuRenderContext gpu)
    {
        var info = Info;
        if (ViewModel == null || info == null
            || RenderWidth <= 0 || RenderHeight <= 0)
            return;

        // The release is done only for the context that owns the surfaces, and both presenter
        // frames are then marked for a redraw.
        if (renderStackReleasePending && info.Gpu == gpu)
        {
            renderStackReleasePending = false;
            DisposeRenderStack(info);
            presenterDirty = overlayPresenterDirty = true;
        }

        if (CanUpdateSurfaces())
        {
            if (NeedUpdateSize || info.Gpu != gpu)
            {
                // Surfaces moving to another GPU context invalidate all cached content, so the
                // next options are forced full.
                if (info.Gpu != gpu)
                    needForceUpdate = true;

                info.UpdateSize(gpu, RenderRect = new Rectangle(0, 0,
                    (int)RenderWidth, (int)RenderHeight), RenderDPI, true);
                _renderMax = Math.Max(_renderMax, (long)(RenderWidth * DPIScale) * (long)(RenderHeight * DPIScale) * 4 * (2 + SpecialLayers.Length));
                RootArea.UpdateBounds();
                BeforeRender(true, true);
                BackUpdate(0, RenderBackgound(RenderRect), true);
                MiddleUpdate(0, RenderMiddle(RenderRect), true);
                SpecialUpdate(RenderSpecial(RenderRect), true);
                NeedUpdateSize = false;
            }
        }
    }

    /// <summary>
    /// Redraws the main and overlay presenter frames when they are stale.
    /// </summary>
    public void PresentLayers(GpuRenderContext gpu)
    {
        var viewModel = ViewModel;
        var info = Info;
        var presenter = info?.Presenter;
        var overlayPresenter = info?.OverlayPresenter;
        if (viewModel == null || info?.Gpu != gpu || presenter == null || overlayPresenter == null)
            return;

        // A frame is redrawn when marked dirty, when none exists yet, or when the presenter asks
        // for it to be published again.
        if (presenterDirty || !presenter.HasFrame || presenter.NeedRepublish)
        {
            presenterDirty = false;
            // BeginFrame is paired with EndFrame in finally, so a throwing draw still closes the
            // frame.
            var canvas = presenter.BeginFrame();
            try
            {
                canvas.Clear(SKColors.Transparent);
                DrawChartLayers(canvas, info, viewModel);
            }
            finally
            {
                presenter.EndFrame();
            }
        }

        if (overlayPresenterDirty || !overlayPresenter.HasFrame || overlayPresenter.NeedRepublish)
        {
            overlayPresenterDirty = false;
            var overlayCanvas = overlayPresenter.BeginFrame();
            try
            {
                overlayCanvas.Clear(SKColors.Transparent);
                // The overlay presenter holds only layer 3, which RenderCustom draws above the
                // foreground.
                DrawSpecialLayer(overlayCanvas, info, 3);
            }
            finally
            {
                overlayPresenter.EndFrame();
            }
        }

        // Older presenter frames are released only after both current frames are complete.
        info.ReleasePreviousPresenters();
    }

    public void NeedRefreshPlots()
    {
        NeedUpdatePlots = true;
    }

    public void UpdateAdditionalSubscribe() => ViewModel?.UpdateAdditionalSubscribes();

    public void UpdateOISubscribes() => ViewModel?.UpdateOISubscribes();

    /// <summary>
    /// Collects the open interest indicators from every plot, in plot order.
    /// </summary>
    internal List<OpenInterestIndicator> GetOpenInterestIndicators()
    {
        var results = new List<OpenInterestIndicator>();
        foreach (var axis in RootArea.ChartArea.Plots)
        {
            foreach (var item in axis.Indicators)
            {
                if (item is OpenInterestIndicator oii)
                    results.Add(oii);
            }
        }
        return results;
    }

    /// <summary>
    /// A layer's command list: on a surface of the render thread's GPU the commands draw straight
    /// onto its canvas (the cached list is reused); otherwise they are queued in a new list, which
    /// the compositor runs on its own surfaces (ApplyPendingCommands), as it also recreates them.
    /// </summary>
    private List<IRenderCommand> GetCommandsList(SKSurface? surface, bool clear, ref CanvasCommandList? cache)
    {
        if (surface == null || Info?.Gpu == null)
            return new List<IRenderCommand>();
        if (clear)
            surface.Canvas.Clear(SKColors.Transparent);
        return CanvasCommandList.Reuse(ref cache, surface.Canvas);
    }

    private List<IRenderCommand> GetSpecialList(SKSurface? surface, bool clear, ref CanvasCommandList? cache)
        => GetCommandsList(surface, clear, ref cache);

    /// <summary>Background, middle and the special layers under the overlay (3), in that order.</summary>
    private void DrawChartLayers(SKCanvas canvas, RenderInfo info, ChartViewModelNew viewModel)
    {
        if (info.BackSurface is { } back)
            canvas.DrawSurface(back, 0f, 0f);
        if (info.MiddleSurface is { } middle)
            canvas.DrawSurface(middle, 0f, 0f);
        // Indicators (4) lie under levels (0), trades (1) and drawings (2); layer 3 is drawn
        // separately on top.
        foreach (byte layer in new byte[] { 4, 0, 1, 2 })
            DrawSpecialLayer(canvas, info, layer);
    }

    private static void DrawSpecialLayer(SKCanvas canvas, RenderInfo info, byte layer)
    {
        if (info.SpecialSurfaces.TryGetValue(layer, out var surface))
            canvas.DrawSurface(surface, 0f, 0f);
    }

    /// <summary>Runs the queued background, middle and special commands on their surfaces.</summary>
    private void ApplyPendingCommands(RenderInfo info)
    {
        // Each queue is run and cleared under its lock, so producers wait meanwhile; commands are
        // dropped when the surface is missing.
        BackAdd.Enter();
        try
        {
            if (info.BackSurface is { } back)
                foreach (var command in VTopSurface)
                    command.Execute(back.Canvas);
            VTopSurface.Clear();
        }
        finally
        {
            BackAdd.Exit();
        }

        MiddleAdd.Enter();
        try
        {
            if (info.MiddleSurface is { } middle)
                foreach (var command in middleCommands)
                    command.Execute(middle.Canvas);
            middleCommands.Clear();
        }
        finally
        {
            MiddleAdd.Exit();
        }

        // Special commands run last, above the background and middle.
        ExecuteSpecialCommands(info);
        IsWaitUpdate = false;
    }

    /// <summary>Drops the surfaces and presenters and the lists drawn on them; the next frame makes them again.</summary>
    private void DisposeRenderStack(RenderInfo? info)
    {
        info?.ReleaseGpu();
        // The cached lists are bound to canvases of the released surfaces, so they must be made
        // again; NeedUpdateSize has the next frame recreate everything.
        backgroundCommandList = null!;
        middleCommandList = null!;
        layerCommandLists.Clear();
        NeedUpdateSize = true;
    }

    private bool CanUpdateSurfaces() => !IsDisposing && RenderWidth > 0 && RenderHeight > 0;

    /// <summary>The colors of the app theme and the chart theme, read again on a theme change.</summary>
    private void LoadResources()
    {
        backgroundColor = ThemeSettings.Instance.Global.BackColor;
        // The constructor loads the theme before the root area exists.
        RootArea?.UpdateSettings();
    }

    /// <summary>
    /// Theme changes re-read the colors and mark background and middle for a rebuild.
    /// </summary>
    private void OnAppThemeChanged(object? sender, EventArgs? e)
    {
        LoadResources();
        UpdateBackground();
    }

    /// <summary>Keeps the floating edit panel inside its parent.</summary>
    private static void JustifyFloatingPanelPosition(Border? panel)
    {
        if (panel?.Parent is not Visual parent)
            return;

        // Example: a parent 800 wide and a panel 200 wide give maxLeft 600, so left 700 becomes
        // 600; a panel never positioned (NaN) goes to 0, and one wider than its parent goes to 0.
        double left = Canvas.GetLeft(panel), top = Canvas.GetTop(panel);
        double maxLeft = Math.Max(0, parent.Bounds.Width - panel.Bounds.Width);
        double maxTop = Math.Max(0, parent.Bounds.Height - panel.Bounds.Height);
        Canvas.SetLeft(panel, double.IsNaN(left) ? 0 : Math.Clamp(left, 0, maxLeft));
        Canvas.SetTop(panel, double.IsNaN(top) ? 0 : Math.Clamp(top, 0, maxTop));
    }

    /// <summary>A shown panel goes back where it was last dragged to.</summary>
    private void OnFloatingPanelVisibilityChanged(bool isVisible)
    {
        // floatingPanelArea holds the panel rectangle while it is shown and default while hidden.
        floatingPanelArea = isVisible && floatingPanel is not null ? floatingPanel.Bounds : default;
        if (!isVisible || floatingPanel is null)
            return;
        Canvas.SetLeft(floatingPanel, ProgramCore.ConfigManager.Chart.LastEditX);
        Canvas.SetTop(floatingPanel, ProgramCore.ConfigManager.Chart.LastEditY);
        JustifyFloatingPanelPosition(floatingPanel);
    }

    private void OnFloatingPanelBoundsChanged(Rect bounds)
    {
        // The stored area follows the panel's new bounds only while it is visible.
        floatingPanelArea = floatingPanel.IsVisible ? bounds : default;
        JustifyFloatingPanelPosition(floatingPanel);
    }
    private void OnFloatingPanelParentBoundsChanged(Rect bounds) => JustifyFloatingPanelPosition(floatingPanel);

    /// <summary>The special layers' lists are made again for the new options.</summary>
    private void ClearCaches() => layerCommandLists.Clear();

    /// <summary>A view moved to another compositor makes its surfaces again there.</summary>
    private void OnCompositorChangedHandler()
    {
        NeedUpdateSize = true;
        UpdateBackground();
    }

    /// <summary>Special surfaces are made on the GPU when the frame is shown by presenters.</summary>
    private bool IsGpuSpecialSurfaceSupported() => Info?.Presenter != null;

    /// <summary>
    /// Takes the queued special commands and runs each on the surface of its layer key.
    /// </summary>
    internal void ExecuteSpecialCommands(RenderInfo renderInfo)
    {
        specialCommandsLock.Enter();

        Dictionary<byte, List<IRenderCommand>> directRender;
        try
        {
            // Returning inside try still runs finally, so the lock is released.
            if (!specialCommands.Any())
                return;
            // The dictionary is swapped under the lock and executed outside it, so producers can
            // queue new commands during execution.
            directRender = specialCommands;
            specialCommands = new Dictionary<byte, List<IRenderCommand>>();
            hasSpecialCommands = false;
        }
        finally
        {
            specialCommandsLock.Exit();
        }

        foreach (var item in directRender)
            foreach (var cmd in item.Value)
                cmd.Execute(renderInfo.SpecialSurfaces[item.Key].Canvas);
    }

    /// <summary>
    /// Hands the view model back to the window this chart was taken from; it returns false if there
    /// is none, or if it already did so.
    /// </summary>
    internal bool ReturnToSourceWindow()
    {
        var viewModel = ViewModel;
        if (viewModel == null || SourceChartWindow == null || exitStatus)
            return false;
        exitStatus = true;

        if (topLevel is VChartFullScreenWindow fullScreen)
        {
            fullScreen.RevertSettings();
        }

        // This control leaves the render threads before ownership moves, and the source window's
        // compositor is woken to draw again.
        mainWindow?.ChartRenderThreads.RemoveFromRender(this);
        viewModel.OwnerControl = SourceChartWindow;
        SetDragCursor(viewModel);
        SourceChartWindow.WakeCompositor();

        return true;
    }

    internal void UpdateBackground()
    {
        NeedCalculateMiddle = true;
        NeedCalculateBackground = true;
    }

    internal void UpdateRenderVisibility(bool isVisible)
    {
        // A hidden tab wins over the requested visibility.
        isVisible &= !isTabHidden;
        IsNotVisible = !isVisible;

        // The handler is started or stopped to match, and a shown control asks for a frame at
        // once.
        customVisualHandler?.SendHandlerMessage(isVisible ? CustomVisualHandler.StartMessage : CustomVisualHandler.StopMessage);
        if (isVisible)
            RenderThread?.RequestRender();
    }

    /// <summary>
    /// Called by tab container when this tab becomes visible.
    /// Triggers full redraw so stale surfaces are recreated.
    /// </summary>
    internal void UpdateTabVisibility(bool isShown)
    {
        isTabHidden = !isShown;

        if (!isShown)
        {
            UpdateRenderVisibility(false);
            return;
        }

        NeedUpdateSize = true;
        NeedKeyFrame = true;

        // A minimized window keeps the tab unrendered even though it is selected.
        if (topLevel is Window { WindowState: WindowState.Minimized })
            UpdateRenderVisibility(false);
        else
            UpdateRenderVisibility(true);

        CompositorBalancer.NotifyRedrawMoment(topLevel as TradeApp.MainWindow);
    }


    internal void UpdateEditPanelSettings()
    {
        var selectedDrawing = SelectedDrawing;
        var viewModel = ViewModel;
        if (viewModel == null)
            return;

        viewModel.UpdateDrawingPanelSettings(selectedDrawing);
    }

    internal void UpdateForeground(bool force = false)
    {
        NeedCalculateForeground = true;
    }

    internal void ResetScale()
    {
        var viewModel = ViewModel;
        if (viewModel == null)
            return;

        // Resets the time shift, scale and value axis, and a key frame rebuilds every layer.
        viewModel.LastVisibleTime = -10;
        RootArea.ChartArea.TimeBar.SetPixelShift(0, false);
        RootArea.ResetScale();
        RootArea.ReCalculateValueAAxis();
        NeedKeyFrame = true;
    }

    internal void ToggleRuler()
    {
        // Only the first main plot that qualifies is handled. When the ruler is turned on that is
        // the main plot under the cursor, and only a plot in Cross mode switches to Ruler. When it
        // is turned off, a plot still in Ruler mode has its drag states reset.
        foreach (var plot in RootArea.ChartArea.Plots)
        {
            if (!plot.PlotSettings.IsMain)
                continue;
            if (RulerState && !plot.Rect.Contains((float)LastCursorPoint.X, (float)LastCursorPoint.Y))
                continue;

            if (RulerState && plot.GetMode() == ActiveMode.Cross)
                plot.ActivateRuler(LastCursorPoint);
            else if (!RulerState && plot.GetMode() == ActiveMode.Ruler)
                plot.ResetDragStates();
            break;
        }
    }

    internal void UpdateCursor()
    {
        // ApplyCursor runs later on the UI thread, after the current handler returns.
        Dispatcher.UIThread.Post(ApplyCursor);
    }

    internal void StartDraw(VDrawingObjectType type, bool toggle = false)
    {
        RootArea.StartDraw(type, toggle: toggle);
    }

    internal void StartDrawLevel(bool toggle = false)
    {
        RootArea.StartDrawLevel(toggle: toggle);
    }

    internal void PointerExited(PointerEventArgs e, PointerPoint pos)
    {
        if (ViewModel == null) return;

        // SyncCursorPoint passes this off-screen point to the synced charts.
        LastCursorPoint = new Point(-100, -100); // To remove levels cursor
        SyncCursorPoint(LastCursorPoint);
        InArea = false;

        if (!InArea && LastHovered is ChartButtonBase or PanelElement)
            LastHovered = null;
        UpdateCursor();

        // LastPosition at (-1, -1) marks that the pointer is outside the chart.
        LastPosition = new Point(-1, -1);
        RootArea.OnMouseLeave(e.KeyModifiers, pos);

        Dispatcher.UIThread.Post(NotifyChartLostFocus);
        ShowCross = false;
        UpdateForeground(true);
    }

    internal void PointerEntered(PointerEventArgs e, PointerPoint pos)
    {
        // A button released outside the chart would leave a drag active, so drag states are reset
        // unless the left button is still down.
        if (!pos.Properties.IsLeftButtonPressed)
        {
            RootArea.ResetDragStates();
        }
        ShowCross = true;
        InArea = true;
        UpdateCursor();
        UpdateForeground();
    }

    internal void PointerMoved(PointerEventArgs e, PointerPoint pos)
    {
        InArea = true;

        // A cross that must be hidden stops the move here, before HandlePointerMove would act on
        // it.
        if (ShouldHideCross(pos))
        {
            ShowCross = false;
            UpdateForeground();
            return;
        }

        HandlePointerMove(e.KeyModifiers, pos, null);
        ShowCross = true;
        UpdateForeground();
    }
}
