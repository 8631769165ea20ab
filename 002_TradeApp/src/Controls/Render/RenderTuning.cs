/*
 * Turns environment variables into the render pipeline's settings as static read-only properties,
 * each computed once when the type is first used, in declaration order. Most switches are on
 * unless the value is exactly "0" or "false". A few (WGL, Metal threads, 1 ms timer, debug
 * statistics) are off unless set. Every comparison is case-sensitive, so "False" counts as on.
 * Integer settings go through Read, and the string-mapped settings give null, an empty array or a
 * default for anything they do not recognise.
 */
using Avalonia;
using Avalonia.Platform;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TradeApp.Controls.Render;

// Параметры рендер-конвейера.
// Значения читаются из переменных окружения один раз при первом обращении,
// чтобы их можно было менять без пересборки программы.

internal static class RenderTuning
{
    internal const string ThreadsPerPoolVariable = "TRADEAPP_RENDER_THREADS";
    internal const string FramePeriodVariable = "TRADEAPP_RENDER_PERIOD_MS";
    internal const string MaxFpsVariable = "TRADEAPP_RENDER_MAX_FPS";
    internal const string PacingVariable = "TRADEAPP_RENDER_PACING";
    internal const string UseGpuVariable = "TRADEAPP_RENDER_GPU";
    internal const string UseWglVariable = "TRADEAPP_RENDER_WGL";
    internal const string VideoModeVariable = "TRADEAPP_RENDER_MODE";
    internal const string BatchCopyVariable = "TRADEAPP_RENDER_BATCH_COPY";
    internal const string BatchFlushVariable = "TRADEAPP_RENDER_BATCH_FLUSH";
    internal const string AtlasVariable = "TRADEAPP_RENDER_ATLAS";
    internal const string CompositionVariable = "TRADEAPP_WIN32_COMPOSITION";
    internal const string DirectVariable = "TRADEAPP_RENDER_DIRECT";
    internal const string DirectGpuRenderingSwitch = "Avalonia.Skia.DirectGpuRendering";
    internal const string DirectGpuRenderingMinWidthData = "Avalonia.Skia.DirectGpuRenderingMinWidth";
    internal const string DirectMinDirtyShareData = "Avalonia.Composition.DirectRenderingMinDirtyShare";
    internal const string DirectMinWidthVariable = "TRADEAPP_RENDER_DIRECT_MIN_WIDTH";
    internal const string DirectDirtyShareVariable = "TRADEAPP_RENDER_DIRECT_DIRTY_SHARE";
    internal const string CompositorBalancerVariable = "TRADEAPP_COMPOSITOR_BALANCER";
    internal const string BuffersVariable = "TRADEAPP_RENDER_BUFFERS";
    internal const string MetalVariable = "TRADEAPP_MAC_METAL";
    internal const string MetalThreadsVariable = "TRADEAPP_MAC_METAL_THREADS";
    internal const string LinuxRenderingVariable = "TRADEAPP_LINUX_RENDERING";
    internal const string MonitorAdapterVariable = "TRADEAPP_RENDER_MONITOR_ADAPTER";
    internal const string PartialCopyVariable = "TRADEAPP_RENDER_PARTIAL_COPY";
    internal const string CompositorMaxVideoMemoryVariable = "TRADEAPP_COMPOSITOR_MAX_VRAM";
    internal const string CacheTrimVariable = "TRADEAPP_RENDER_CACHE_TRIM";
    internal const string TrimVideoMemoryVariable = "TRADEAPP_RENDER_TRIM_VRAM_PERCENT";
    internal const string LogDebugVariable = "TRADEAPP_LOG_DEBUG";
    internal const string SystemTimer1MsVariable = "TRADEAPP_TIMER_1MS";

    /// <summary>
    /// MinFrameRate is the floor that a nonzero frame-rate cap is raised to. MaxFramePeriodMs caps
    /// the frame period and is the interval used when there is no cap; both describe the same 100
    /// fps, 10 ms limit.
    /// </summary>
    internal const int MinFrameRate = 100;
    internal const int MaxFramePeriodMs = 10;

    internal static bool UseGpu { get; } = false;

    /// <summary>
    /// Off when unset, unlike most flags here; any value other than "0" or "false" turns it on.
    /// </summary>
    internal static bool UseWgl { get; } = Environment.GetEnvironmentVariable(UseWglVariable) is not null and not "0" and not "false";

    internal static bool UseBatchCopy { get; } = Environment.GetEnvironmentVariable(BatchCopyVariable) is not ("0" or "false");

    internal static bool UseBatchFlush { get; } = Environment.GetEnvironmentVariable(BatchFlushVariable) is not ("0" or "false");

    internal static bool UseAtlas { get; } = Environment.GetEnvironmentVariable(AtlasVariable) is not ("0" or "false");

    /// <summary>
    /// An unset or unparsable value enables direct output; a parsed value ("On"/"Off", "1"/"0")
    /// enables it only when it is On.
    /// </summary>
    internal static bool UseDirectGpuRendering { get; } = !Enum.TryParse(Environment.GetEnvironmentVariable(DirectVariable), out DirectRenderingMode mode) || mode == DirectRenderingMode.On;

    internal enum DirectRenderingMode
    {
        Off,
        On
    }

    /// <summary>
    /// Unset or unparsable gives 0; parsed values are clamped to 0..16384, so "50000" becomes
    /// 16384.
    /// </summary>
    internal static int DirectMinWidth { get; } = Read(DirectMinWidthVariable, 0, 0, 16384);

    /// <summary>
    /// Parsed with the invariant culture, so a dot is the decimal separator. Unparsable input gives
    /// 0, and the result is clamped to 0..1, so "0.25" stays 0.25 but "25" becomes 1.
    /// </summary>
    internal static double DirectMinDirtyShare { get; } = Math.Clamp(double.TryParse(Environment.GetEnvironmentVariable(DirectDirtyShareVariable), NumberStyles.Float, CultureInfo.InvariantCulture, out double share) ? share : 0d, 0d, 1d);

    internal static bool UseCompositorBalancer { get; } = Environment.GetEnvironmentVariable(CompositorBalancerVariable) is not ("0" or "false");

    internal static bool UseMetal { get; } = Environment.GetEnvironmentVariable(MetalVariable) is not ("0" or "false");

    /// <summary>
    /// Needs exactly "1" or "true"; unset, "yes" or "True" leave it off.
    /// </summary>
    internal static bool UseMetalThreads { get; } = Environment.GetEnvironmentVariable(MetalThreadsVariable) is "1" or "true";

    internal static bool UseMonitorAdapter { get; } = Environment.GetEnvironmentVariable(MonitorAdapterVariable) is not ("0" or "false");

    internal static bool UsePartialCopy { get; } = Environment.GetEnvironmentVariable(PartialCopyVariable) is not ("0" or "false");

    internal static bool UseCacheTrim { get; } = Environment.GetEnvironmentVariable(CacheTrimVariable) is not ("0" or "false");

    internal static bool UseSystemTimer1Ms { get; } = Environment.GetEnvironmentVariable(SystemTimer1MsVariable) is "1" or "true";

    /// <summary>
    /// Unset gives -1, which is also the lowest value a parsed number is clamped to.
    /// </summary>
    internal static int CompositorMaxVideoMemoryPercent { get; } = Read(CompositorMaxVideoMemoryVariable, -1, -1, 100);

    internal static int TrimVideoMemoryPercent { get; } = Read(TrimVideoMemoryVariable, 75, 1, 100);

    /// <summary>
    /// Initialised after the percent because static initialisers run in declaration order, so the
    /// default 75 gives 0.75.
    /// </summary>
    internal static double TrimVideoMemoryShare { get; } = TrimVideoMemoryPercent / 100d;

    internal static bool CollectStatistics { get; } = Environment.GetEnvironmentVariable(LogDebugVariable) is "1" or "true";

    internal static string DirectGpuRenderingState
    {
        get
        {
            // Support is detected from an assembly metadata entry with the ordinal key
            // "Braroro.DirectGpuRendering" on the assembly that defines SkiaOptions.
            if (typeof(SkiaOptions).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Any(x => string.Equals(x.Key, "Braroro.DirectGpuRendering", StringComparison.Ordinal)))
            {
                // With defaults this reads "direct output and atlas for windows from 0 px". A
                // dirty share of 0.25 appends the layer clause, with the share formatted as a
                // whole percent in the current culture.
                return UseDirectGpuRendering                    ? $"direct output and atlas for windows from {DirectMinWidth} px{(DirectMinDirtyShare > 0 ? $", layer below {DirectMinDirtyShare:P0} of changed area" : string.Empty)}"                    : "direct output disabled";
            }

            return "direct output is not supported by Avalonia.Skia";
        }
    }

    /// <summary>
    /// Any value other than the three listed, including unset, yields null. Avalonia 12 has no
    /// separate software mode on a render thread, so "rt" is plain Software.
    /// </summary>
    internal static Win32RenderingMode? VideoMode { get; } = Environment.GetEnvironmentVariable(VideoModeVariable) switch
    {
        "legacy" => Win32RenderingMode.Software,
        "rt" => Win32RenderingMode.Software,
        "gpu" => Win32RenderingMode.AngleEgl,
        _ => null
    };

    /// <summary>
    /// Avalonia 12 has no framebuffer-input composition modes: "input" takes the window's
    /// redirection surface (framebuffer output), "visufb" DirectComposition (its own visual tree).
    /// </summary>
    internal static Win32CompositionMode? CompositionMode { get; } = Environment.GetEnvironmentVariable(CompositionVariable) switch
    {
        "input" => Win32CompositionMode.RedirectionSurface,
        "visufb" => Win32CompositionMode.DirectComposition,
        _ => null
    };

    /// <summary>
    /// The force variants put Software after the chosen mode as a second entry in the list; unset
    /// or unknown values give an empty array.
    /// </summary>
    internal static X11RenderingMode[] X11RenderingModes { get; } = Environment.GetEnvironmentVariable(LinuxRenderingVariable) switch
    {
        "software" => [X11RenderingMode.Software],
        "egl" => [X11RenderingMode.Egl],
        "opengl" => [X11RenderingMode.Glx],
        "vulkan" => [X11RenderingMode.Vulkan],
        "force" => [X11RenderingMode.Glx, X11RenderingMode.Software],
        "forceegl" => [X11RenderingMode.Egl, X11RenderingMode.Software],
        "forcevulkan" => [X11RenderingMode.Vulkan, X11RenderingMode.Software],
        _ => []
    };

    /// <summary>
    /// The fallback 0 bypasses the 2..3 clamp, so 0 means unset while any parsed number ends up as
    /// 2 or 3.
    /// </summary>
    internal static int SwapChainBuffers { get; } = Read(BuffersVariable, 0, 2, 3);

    /// <summary>
    /// Capped by the processor count even when the variable allows up to 20.
    /// </summary>
    internal static int ThreadsPerPool { get; } = Math.Min(Environment.ProcessorCount, Read(ThreadsPerPoolVariable, 20, 1, 20));

    /// <summary>Тактовая частота в ms единицах.</summary>
    internal static int FramePeriodMs { get; } = Read(FramePeriodVariable, 5, 1, MaxFramePeriodMs);

    internal static int CurrentFramePeriodMs
    {
        // The configured FramePeriodMs applies only when Multithreading is true; otherwise the
        // period comes from CompositorRate.
        get => Multithreading ? FramePeriodMs : CompositorRate.FramePeriodMs;
    }

    /// <summary>
    /// Parsing ignores case; an unset or unknown value falls back to Timer (a fixed interval).
    /// </summary>
    internal static RenderPacing Pacing { get; } = Enum.TryParse(Environment.GetEnvironmentVariable(PacingVariable), ignoreCase: true, out RenderPacing pacing) ? pacing : RenderPacing.Timer;

    /// <summary>
    /// With a cap, the interval is whole milliseconds per frame: 100 fps gives 10 ms, 240 gives 4
    /// ms, and 144 gives 6 ms by integer division. Without a cap it is MaxFramePeriodMs.
    /// </summary>
    internal static int MinFrameIntervalMs { get => MaxFps > 0 ? 1000 / MaxFps : MaxFramePeriodMs; }

    private static int MaxFps { get; } = ReadMaxFps();

    private static bool Multithreading { get; }

    private static int ReadMaxFps()
    {
        int maxFps = Read(MaxFpsVariable, 0, 0, 240);
        // Zero disables the cap. Any other value is raised to at least MinFrameRate, so 60 becomes
        // 100, while 1000 was already clamped to 240 by Read.
        return maxFps > 0 ? Math.Max(maxFps, MinFrameRate) : 0;
    }

    private static int Read(string name, int fallback, int min, int max)
    {
        // Failure, including an unset variable, returns the fallback without clamping, while a
        // parsed value is clamped. So Read(name, 5, 1, 10) turns "0" into 1 and "abc" into 5.
        return int.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? Math.Clamp(value, min, max) : fallback;
    }
}
