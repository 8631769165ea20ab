/*
 * Wraps a pool type that is looked up by name at run time, reading its static properties and
 * calling its static methods by reflection, with a fallback value for each when the type or member
 * is absent. MoveToAsync first checks that every render thread of the window allows a move and
 * prepares the target compositor. It then switches each thread's graphics, then each thread's
 * Vulkan device, undoing earlier switches if any step fails. Finally it hands the move to the pool
 * with a callback that notifies the window's render objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Vulkan;
using Avalonia.VisualTree;
using TradeApp.Controls.Render.Recording;

namespace TradeApp.Controls.Render;
using MainWindow = TradeApp.MainWindow;

/// <summary>
/// Bridge to Avalonia's internal multi-compositor pool.
/// </summary>
internal static class CompositorPool
{
    /// <summary>The Avalonia pool ceiling.</summary>
    internal const int MaxCount = 8;

    /// <summary>
    /// Null when the name does not resolve; every Get and Invoke then returns null, so each member
    /// below yields its fallback.
    /// </summary>
    private static readonly Type? PoolType
        = Type.GetType("Avalonia.Controls.Platform.CompositorPool, Avalonia.Controls");

    /// <summary>
    /// The pattern "is true" turns null or any non-boolean result into false; the next two
    /// properties work the same way.
    /// </summary>
    internal static bool IsSupported
    {
        get
        {
            var value = Get("IsSupported");

            return value is true;
        }
    }

    internal static bool SupportsAdapters
    {
        get
        {
            var value = Get("SupportsAdapters");

            return value is true;
        }
    }

    internal static bool SharesGpuResources
    {
        get
        {
            var value = Get("SharesGpuResources");

            return value is true;
        }
    }

    /// <summary>
    /// Falls back to a single compositor.
    /// </summary>
    internal static int Count => Get("Count") as int? ?? 1;

    internal static double[] TakeLoads()
        => Invoke("TakeLoads") as double[] ?? [];

    /// <summary>
    /// -1 stands for no known index.
    /// </summary>
    internal static int GetIndex(TopLevel? topLevel) => Invoke("GetCompositorIndex", topLevel) as int? ?? -1;

    internal static long GetAdapter(int index) => Invoke("GetCompositorAdapter", index) as long? ?? 0;

    internal static long GetWindowAdapter(TopLevel? topLevel)
        => Invoke("GetWindowAdapter", topLevel) as long? ?? 0;

    /// <summary>
    /// Without a name, the handle is shown as lowercase hexadecimal, so 255 gives "ff".
    /// </summary>
    internal static string GetAdapterName(long adapter)
        => Invoke("GetAdapterName", adapter) as string
           ?? adapter.ToString("x", CultureInfo.InvariantCulture);

    internal static async Task<bool> MoveToAsync(TopLevel topLevel, int index, long adapter = 0)
    {
        // Only a MainWindow supplies render threads; for any other TopLevel the array is empty,
        // TrueForAll on it returns true and both switch loops do nothing.
        RenderThreadPool[] pools = topLevel is MainWindow window ? window.RenderThreadPools : [];

        // Every render thread must allow the move before anything is switched.
        if (!Array.TrueForAll(pools, static x => x.CanMoveBetweenCompositors))
        {
            return false;
        }

        // Looked up with exact (int, long) parameters; a missing method or a result that is not a
        // Task aborts before anything is switched.
        if (PoolType?.GetMethod(
                    "PrepareCompositorAsync",
                    BindingFlags.Public | BindingFlags.Static,
                    [typeof(int), typeof(long)])?
                .Invoke(null, [index, adapter])
            is not Task prepared)
        {
            return false;
        }

        await prepared.ConfigureAwait(true);

        // Previous graphics are kept per thread so RevertAsync can restore them.
        var switchedGraphics = new List<(RenderThreadPool Thread, IPlatformGraphics? Graphics)>();
        var switchedDevices = new List<RenderThreadPool>();

        foreach (var renderThread in pools)
        {
            var graphics = Invoke("GetCompositorGraphics", index) as IPlatformGraphics;
            var current = renderThread.Graphics ?? AvaloniaLocator.Current.GetService<IPlatformGraphics>();

            // A thread is switched only when the target graphics exist, differ from what the
            // thread uses now, and the target compositor sits on another adapter than the window's
            // current compositor.
            if (graphics is { } && current != graphics
                && GetAdapter(index) != GetAdapter(GetIndex(topLevel)))
            {
                if (!await renderThread.SwitchGraphicsAsync(graphics).ConfigureAwait(true))
                {
                    // The failing thread is not in either list yet, so only threads that already
                    // switched are restored.
                    await RevertAsync(topLevel, switchedGraphics, switchedDevices).ConfigureAwait(true);
                    return false;
                }

                switchedGraphics.Add((renderThread, current));
            }
        }

        foreach (var renderThread in pools)
        {
            // This pass runs after every graphics switch and touches only threads that hold a
            // Vulkan device different from the target context's device.
            if (renderThread.VulkanDevice != 0
                && await GetCompositorGpuContextAsync(index).ConfigureAwait(true)
                    is IVulkanPlatformGraphicsContext context
                && context.Device.Handle.ToInt64() != renderThread.VulkanDevice)
            {
                if (!await renderThread.SwitchVulkanDeviceAsync(context).ConfigureAwait(true))
                {
                    await RevertAsync(topLevel, switchedGraphics, switchedDevices).ConfigureAwait(true);
                    return false;
                }

                switchedDevices.Add(renderThread);
            }
        }

        // Passed to the pool so that it can run InvalidateVisual for the window.
        Action<TopLevel> publish = InvalidateVisual;

        // Returns true only when the pool's call yields boolean true.
        return Invoke("MoveToCompositor", topLevel, index, publish) is true;
    }

    private static async Task RevertAsync(
        TopLevel topLevel,
        List<(RenderThreadPool Thread, IPlatformGraphics? Graphics)> graphics,
        List<RenderThreadPool> devices)
    {
        // Devices return to the window's current compositor context before graphics are restored.
        if (devices.Count > 0
            && await GetCompositorGpuContextAsync(GetIndex(topLevel)).ConfigureAwait(true)
                is IVulkanPlatformGraphicsContext context)
        {
            foreach (var renderThread in devices)
            {
                // Results are ignored, so a failed revert does not stop the rest.
                await renderThread.SwitchVulkanDeviceAsync(context).ConfigureAwait(true);
            }
        }

        foreach (var (renderThread, previous) in graphics)
        {
            // Null means the thread had no graphics of its own and the locator had none, so there
            // is nothing to restore.
            if (previous is { })
            {
                await renderThread.SwitchGraphicsAsync(previous).ConfigureAwait(true);
            }
        }
    }

    private static async Task<IPlatformGraphicsContext?> GetCompositorGpuContextAsync(int index)
        => Invoke("GetCompositorGpuContextAsync", index) is Task<IPlatformGraphicsContext> task
            ? await task.ConfigureAwait(true) : null;

    private static void InvalidateVisual(TopLevel topLevel)
    {
        // Notify every render object in the window that its compositor changed.
        foreach (var renderObject in topLevel.GetVisualDescendants().OfType<IRenderObject>())
        {
            renderObject.OnCompositorChanged();
        }

        RenderRecording.OnCompositorChanged(topLevel);
    }

    private static object? Get(string name)
        => PoolType?.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

    private static object? Invoke(string name, params object?[] args)
        => PoolType?.GetMethod(name, BindingFlags.Public | BindingFlags.Static)?.Invoke(null, args);
}
