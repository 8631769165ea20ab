/*
 * Builds the per-layer command lists for the chart's special layers, and on the GPU path runs a
 * probe pass first so that an empty layer never gets a surface. The list-building steps share a
 * cached no-draw canvas and a DPI scale wrapper. The same partial class also drags the floating
 * panel and saves its position, keeps the panel in place on resize or visibility change, and picks
 * the cursor. It hands the view model to this control for fullscreen and releases render resources
 * in cleanup.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering.Composition;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Elements;

namespace TradeApp.Windows.ChartNew;

public partial class ChartWindowNew : IRenderObject
{
    /// <summary>
    /// Work happens only on key frames. Each layerKey may be added once per commands dictionary,
    /// since Dictionary.Add throws on a duplicate key.
    /// </summary>
    private void PrepareSpecialContent(
        byte layerKey, bool needKeyFrame, ref Dictionary<byte, List<IRenderCommand>> commands,
        ChartRenderOptions options, RootArea.RenderLayer action)
    {
        if (!options.IsKeyFrame && !needKeyFrame) return;

        RenderInfo? info = Info;
        GpuRenderContext? gpu = RenderThread?.Gpu;
        SKSurface? preparedSurface = null;
        info?.SpecialSurfaces.TryGetValue(layerKey, out preparedSurface);

        // The GPU path is used only when the render thread's GPU context is the same instance held
        // by Info.
        bool useGpu = gpu != null && ReferenceEquals(info?.Gpu, gpu) && IsGpuSpecialSurfaceSupported();

        if (useGpu && preparedSurface == null)
        {
            // Probe pass: the layer is recorded into a no-draw canvas. If ContentCalls stays zero,
            // the method returns before a surface is created or any list is added.
            List<IRenderCommand> gpuList = CanvasCommandList.Reuse(ref specialLayerProbe, CreateCanvas(info!));
            ApplyScaleAndRoot(gpuList, options, action);
            if (specialLayerProbe.ContentCalls == 0) return;

            preparedSurface = info!.CreateSpecialSurface(layerKey);
        }

        // The ref points into the layerCommandLists slot, so GetSpecialList can store a new list
        // in place and reuse it on later frames.
        List<IRenderCommand> commandList = GetSpecialList(preparedSurface, layerKey == 3,
            ref CollectionsMarshal.GetValueRefOrAddDefault(layerCommandLists, layerKey, out bool exists));

        commands.Add(layerKey, commandList);

        ApplyScaleAndRoot(commandList, options, action);

        // If nothing was drawn, don't keep the special surface.
        if (useGpu && commandList is CanvasCommandList { Canvas: not null, ContentCalls: 0 })
            info!.ReleaseSpecialSurface(layerKey);
    }

    private void ApplyScaleAndRoot(List<IRenderCommand> commandList, ChartRenderOptions options, RootArea.RenderLayer action)
    {
        // At 96 DPI no scale is needed. Otherwise the scale sits between save and restore, so
        // commands added after this call are not scaled.
        if (RenderDPI != 96)
        {
            RenderSaveState saveState = SaveCommand.Add(commandList);
            ScaleCommand.Add(commandList, (float)DPIScale);
            // The clear comes after the scale, so RootArea.Rect is in unscaled units.
            if (options.IsKeyFrame)
                ClearRectCommand.Add(commandList, RootArea.Rect, SKColors.Transparent);
            action(ref commandList, options);
            RestoreCommand.Add(commandList, saveState);
        }
        else
        {
            if (options.IsKeyFrame)
                ClearRectCommand.Add(commandList, RootArea.Rect, SKColors.Transparent);
            action(ref commandList, options);
        }
    }

    /// <summary>
    /// The no-draw canvas is cached and rebuilt only when the pixel size changes. A missing
    /// Info.Info yields a 1x1 canvas.
    /// </summary>
    private SKNoDrawCanvas CreateCanvas(RenderInfo info)
    {
        var width = info.Info?.Width ?? 1;
        var height = info.Info?.Height ?? 1;
        if (noDrawCanvas == null || renderPixelWidth != width || renderPixelHeight != height)
        {
            noDrawCanvas?.Dispose();
            noDrawCanvas = new SKNoDrawCanvas(width, height);
            renderPixelWidth = width;
            renderPixelHeight = height;
        }
        return noDrawCanvas;
    }

    private void ChartWindowNew_ThemeChanged(object? sender, ChartThemeChangedEventArgs e)
    {
        LoadResources();
        NeedUpdateSize = true;
    }

    #region Floating panel drag

    // --- Event handlers ---

    void OnFloatingPanelDragPressed(object? sender, PointerPressedEventArgs e)
    {
        if (floatingPanel is null) return;

        isDragging = true;
        // Stores the pointer start and the panel's current Canvas left and top. Each move adds the
        // pointer delta to these.
        dragStartPoint = e.GetPosition(this);
        floatingPanelOffset = new Point(Canvas.GetLeft(floatingPanel), Canvas.GetTop(floatingPanel));

        // Capture keeps move and release events coming to DragHandle even when the pointer leaves
        // it.
        e.Pointer.Capture(DragHandle);
        e.Handled = true;
    }

    void OnFloatingPanelDragMoved(object? sender, PointerEventArgs e)
    {
        if (!isDragging || floatingPanel is null) return;

        var deltaPos = e.GetPosition(this) - dragStartPoint;
        // The position is written on every move, but the database save goes through
        // deferredExecutor.
        ProgramCore.ConfigManager.Chart.LastEditX = (int)(floatingPanelOffset.X + deltaPos.X);
        ProgramCore.ConfigManager.Chart.LastEditY = (int)(floatingPanelOffset.Y + deltaPos.Y);

        deferredExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        Canvas.SetLeft(floatingPanel, floatingPanelOffset.X + deltaPos.X);
        Canvas.SetTop(floatingPanel, floatingPanelOffset.Y + deltaPos.Y);

        e.Handled = true;
    }

    void OnFloatingPanelDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        isDragging = false;

        if (ViewModel is { } vm)
        {
            var bounds = new Rect(Bounds.Size);
            // A release outside the control's bounds sends an Exit pointer message to the view
            // model, so pointer-leave handling still runs.
            if (!bounds.Contains(e.GetPosition(this)))
                ProgramCore.BusService.SendMessage(vm, vm,
                    new PointerMessage(PointerEventType.Exit, e, this));
        }
        e.Handled = true;
    }

    private void OnViewModelDataContextChanged(ChartViewModelNew vm)
    {
        // Pushes the new view model into the source window, refreshes its plots, drawings and
        // price levels, and forces a key frame.
        if (SourceChartWindow is null) return;

        SourceChartWindow.DataContext = vm;
        SourceChartWindow.RootArea.UpdatePlots();
        SourceChartWindow.RootArea.RefreshDrawings();
        SourceChartWindow.RootArea.RefreshPriceLevels();
        SourceChartWindow.NeedKeyFrame = true;
    }

    #endregion Floating panel drag

    #region FullscreenChange
    private void SceneControl_SceneVisibilityChanged(bool e)
    {
        if (!e) return;
        JustifyFloatingPanelPosition(floatingPanel);
    }

    private void RootArea_AreaResized(Rect obj)
    {
        JustifyFloatingPanelPosition(floatingPanel);
    }

    private void RootArea_AreaFirstResized(Rect obj)
    {
        JustifyFloatingPanelPosition(floatingPanel);
    }
    #endregion

    private void ApplyCursor()
    {
        try
        {
            // With a hovered element, HoveredCursor is used unless something is pressed, in which
            // case InteractionCursor is used. A null result falls back to Default.
            Cursor = LastHovered switch
            {
                null => Cursor.Default,
                _ => LastPressed is null ? LastHovered.HoveredCursor : LastHovered.InteractionCursor
            };

            Cursor ??= Cursor.Default;
        }
        catch (Exception ex)
        {
            Cursor = Cursor.Default;
            ProgramCore.LogManager.Logging(AppNotification.CursorException, ex);
        }
    }

    private void DefaultCursor() => Cursor = Cursor.Default;

    private void RootArea_DefaultCursor() => Cursor = Cursor.Default;

    private async Task SetFullscreenChartAsync()
    {
        // The previous owner window is disconnected without awaiting. ViewModel is checked again
        // after the delay, since it can become null meanwhile.
        if (ViewModel is null) return;

        _ = ViewModel.OwnerWindow?.Disconnect();

        await Task.Delay(50);

        if (ViewModel is null) return;

        ViewModel.OwnerControl = this;
        ViewModel.Start();
    }

    private void Cleanup()
    {
        // OwnerControl is cleared only while this control still owns it, so another owner is left
        // untouched.
        if (ReferenceEquals(ViewModel?.OwnerControl, this)) ViewModel!.OwnerControl = null;
        Info?.Dispose();
        noDrawCanvas?.Dispose();
        // Set to null so that CreateCanvas builds a fresh canvas if rendering resumes.
        noDrawCanvas = null;
        customVisualHandler?.SendHandlerMessage(CustomVisualHandler.ReleaseMessage);
        RenderThread.NeedPurge(_renderMax);
    }
}
