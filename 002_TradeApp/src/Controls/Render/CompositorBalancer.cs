using Avalonia;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;

namespace TradeApp.Controls.Render;

using MainWindow = TradeApp.MainWindow;

/// <summary>
/// Spreads the main windows over the render compositors by their measured load.
/// It splits a busy compositor, merges two idle compositors on the same adapter, and
/// moves a window to a compositor on the adapter of the monitor it is shown on.
/// A proposed move runs when one of the windows on its source compositor redraws,
/// during the first 30 seconds after start, after five seconds without input, or,
/// for a critical split, once it has waited 20 seconds. Otherwise it waits for the next pass.</summary>
internal static class CompositorBalancer
{
    internal const double HighLoad = 0.7, LowLoad = 0.3;

    private static readonly double VideomemoryCap = RenderTuning.CompositorMaxVideoMemoryPercent / 100.0;
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MainWindow, System.Runtime.CompilerServices.StrongBox<long>> WindowAdapters = [];
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MainWindow, System.Runtime.CompilerServices.StrongBox<long>> Visibilitys = [];
    private static long WindowBirths, LastInput;
    private static PendingMove? Pending;
    private static DispatcherTimer? Timer;
    private static DateTime SplitCooldown, MergeCooldown;
    private static bool MoveInFlight;
    private static bool VideomemoryPressed;
    private static int Tick;

    /// <summary>Starts balancing every 2 seconds on the UI thread. The service stays off
    /// when it is disabled or when compositor pooling is not supported</summary>
    internal static void EnsureStarted()
    {
        if (Timer is not null) return;
        if (!RenderTuning.UseCompositorBalancer || !CompositorPool.IsSupported)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.RenderCompositorBalanced,
                [CompositorPool.IsSupported ? "disabled" : "not supported by Avalonia", "-"]);
            Timer = new DispatcherTimer();
            return;
        }
        CompositorPool.TakeLoads();
        WindowBirths = LastInput = Environment.TickCount64;
        Timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Normal,
            delegate { try { Balance(); } catch (Exception x) { ProgramCore.LogManager.Logging(AppNotification.RenderError, x); } });
        Timer.Start();
        ProgramCore.LogManager.Logging(AppNotification.RenderCompositorBalanced, ["started", "-"]);
    }

    /// <summary>A window has redrawn. A pending move from the window's compositor
    /// runs right away</summary>
    internal static void NotifyRedrawMoment(MainWindow? window)
    {
        if (window is null || Timer is null || !Dispatcher.UIThread.CheckAccess()) return;
        Visibilitys.GetValue(window, static _ => new System.Runtime.CompilerServices.StrongBox<long>()).Value = Environment.TickCount64;
        if (Pending is PendingMove move && !MoveInFlight && CompositorPool.GetIndex(window) == move.Source
            && (move.Kind != "adapter" || (WindowAdapters.TryGetValue(window, out var seen) && seen.Value == move.Adapter)))
        {
            Pending = null;
            MigratePendingMove(window, move, "redraw");
        }
    }

    /// <summary>User input. A pending move waits until there has been no input
    /// for five seconds</summary>
    internal static void NotifyInput()
    {
        LastInput = Environment.TickCount64;
    }

    private static void Balance()
    {
        var loads = CompositorPool.TakeLoads();
        var adapters = Enumerable.Range(0, loads.Length).Select(CompositorPool.GetAdapter).ToArray();
        var windows = CollectWindows(loads.Length);
        if (++Tick % 30 == 0 && ProgramCore.LogManager.IsEnabled(AppNotification.RenderCompositorLoads))
        {
            var videomemory = VideoMemoryBudget.Query(0);
            var mapping = RenderTuning.UseMonitorAdapter
                ? string.Join(", ", adapters.Select((x, i) => $"{i + 1}:{CompositorPool.GetAdapterName(x)}"))
                : "-";
            ProgramCore.LogManager.Logging(AppNotification.RenderCompositorLoads,
                [ Format(loads),
                    string.Join(' ', windows.GroupBy(static x => x.Index).OrderBy(static x => x.Key).Select(static x => $"{x.Key + 1}:{x.Count()}")),
                    videomemory?.ToString() ?? "-", mapping ]);
        }
        // Nothing is proposed while a move is running or within 6 seconds after one ends, so the
        // loads used next come from a pass after the move.
        if (MoveInFlight || DateTime.UtcNow < SplitCooldown || loads.Length == 0 || windows.Count == 0) return;
        // The previous proposal is cleared here and only set again by ProposeMove when the same or
        // another move still has to wait, so a move no longer proposed is dropped.
        var previous = Pending;
        Pending = null;
        // An adapter move takes precedence over splits and merges in the same pass.
        if (ProposeMove(windows, loads, adapters, previous)) return;
        var byAdapter = windows.GroupBy(static x => x.Index).ToDictionary(static x => x.Key, static x => x.ToList());
        // A split needs at least two windows on the compositor, since moving the only window would
        // just move the load.
        var source = byAdapter.Keys.Where(x => byAdapter[x].Count > 1 && loads[x] > HighLoad)
            .OrderByDescending(x => loads[x]).FirstOrDefault(-1);
        if (source >= 0)
        {
            var target = Enumerable.Range(0, loads.Length)
                .Where(x => x != source && adapters[x] == adapters[source] && loads[x] < 0.5)
                .OrderBy(x => loads[x]).FirstOrDefault(-1);
            // With no lightly loaded compositor on the same adapter, the next index opens a new
            // compositor, up to eight in all, e.g. five loads give target 5.
            if (target < 0 && loads.Length < 8 && HasVideoMemoryFor(loads, adapters[source])) target = loads.Length;
            if (target >= 0)
                ProposeMove(new PendingMove(source, target, "split", adapters[source], loads[source] >= 0.9, loads, Environment.TickCount64), [.. byAdapter[source].OrderByDescending(x => x.Cost).Select(x => x.Window)], previous);
            return;
        }
        // Merge only when every compositor on the adapter is below the low load
        if (DateTime.UtcNow < MergeCooldown || UsesVulkanDevice(windows)) return;
        foreach (var group in byAdapter.Keys.GroupBy(x => adapters[x]))
        {
            var indexes = group.ToList();
            if (indexes.Count < 2) continue;
            if (indexes.Exists(x => loads[x] >= LowLoad)) continue;
            // The least loaded compositor is emptied, and among equal loads the highest index, so
            // low indexes stay in use.
            var from = indexes.OrderBy(x => loads[x]).ThenByDescending(static x => x).First();
            var to = indexes.Where(x => x != from).OrderBy(x => loads[x]).First();
            // The two loads must sum below 50%, e.g. 20% and 25% merge, while 20% and 29% do not,
            // so the merged compositor stays below the split threshold.
            if (loads[from] + loads[to] >= 0.5) continue;
            // The cheapest window moves first during a merge.
            ProposeMove(new PendingMove(from, to, "merge", adapters[to], false, loads, Environment.TickCount64), [.. byAdapter[from].OrderBy(x => x.Cost).Select(x => x.Window)], previous);
            return;
        }
    }

    /// <summary>Whether any window has a render thread pool on its own Vulkan device</summary>
    private static bool UsesVulkanDevice(List<WindowLoad> windows)
        => windows.Exists(static x => Array.Exists(x.Window.RenderThreadPools, static pool => pool.VulkanDevice != 0));

    /// <summary>Runs a move or keeps it pending. A move that repeats the previous proposal
    /// keeps that proposal's start time. It runs on a window that redrew within the last
    /// 2.5 seconds, during the first 30 seconds after start, after five seconds without
    /// input, or, if it is critical, once it has waited 20 seconds</summary>
    private static void ProposeMove(PendingMove move, List<MainWindow> windows, PendingMove? previous)
    {
        // Keeping the earlier start time lets a critical split reach its 20-second limit across
        // passes; any change of source, target or kind starts the wait again.
        if (previous is not null && previous.Source == move.Source
            && previous.Target == move.Target && string.Equals(previous.Kind, move.Kind, StringComparison.Ordinal))
            move = move with { Since = previous.Since };
        long now = Environment.TickCount64;
        // A window counts as redrawn when it drew within the last 2.5 seconds; the first such
        // window in the list's cost order is moved.
        var first = windows.Find(x => Visibilitys.TryGetValue(x, out var s) && now - s.Value <= 2500);
        if (first is not null) MigratePendingMove(first, move, "redraw");
        else if (now - WindowBirths < 30000) MigratePendingMove(windows[0], move, "startup");
        else if (now - Volatile.Read(in LastInput) >= 5000) MigratePendingMove(windows[0], move, "idle");
        else if (move.Critical && now - move.Since >= 20000) MigratePendingMove(windows[0], move, "forced");
        else Pending = move;
    }

    /// <summary>Moves the window to the move's target. Any move other than a merge
    /// holds off merges for 30 seconds</summary>
    private static void MigratePendingMove(MainWindow window, PendingMove move, string action)
    {
        // Setting the merge cooldown here also covers moves that fail later in Go.
        if (move.Kind != "merge") MergeCooldown = DateTime.UtcNow.AddSeconds(30);
        var sinceMilliseconds = Environment.TickCount64 - move.Since;
        var message = $"{move.Kind} {move.Source + 1} -> {move.Target + 1}{move.Detail} on {action}{(sinceMilliseconds >= 1000 ? $" after {sinceMilliseconds / 1000} s" : string.Empty)}";
        _ = Go(window, move.Target, message, move.Loads, move.Adapter);
    }

    /// <summary>Proposes to move a window whose monitor is on another adapter than its
    /// compositor to the least loaded compositor of that adapter. A new compositor is
    /// used when none exists or the best one is busy and video memory allows it</summary>
    private static bool ProposeMove(List<WindowLoad> windows, double[] loads, long[] adapters, PendingMove? previous)
    {
        // A monitor adapter of 0 means not measured or not yet stable, and such windows are never
        // moved for their adapter.
        var misplaced = windows.Find(x => x.MonitorAdapter != 0 && x.MonitorAdapter != adapters[x.Index]);
        if (misplaced is null) return false;
        var adapter = misplaced.MonitorAdapter;
        var to = Enumerable.Range(0, loads.Length)
            .Where(x => adapters[x] == adapter)
            .OrderBy(x => loads[x]).FirstOrDefault(-1);
        // A new compositor on the monitor's adapter is only tried when that adapter has none or
        // its best one is at or above the high load; otherwise the busy one is still used.
        if (to < 0 || loads[to] >= HighLoad)
        {
            if (loads.Length < 8 && HasVideoMemoryFor(loads, adapter)) to = loads.Length;
        }
        if (to < 0) return false;
        var move = new PendingMove(misplaced.Index, to, "adapter", adapter,
            false, loads, Environment.TickCount64, $" ({CompositorPool.GetAdapterName(adapter)})");
        ProposeMove(move, [misplaced.Window], previous);
        return true;
    }

    // Whether the adapter's video memory use is below the cap, so that a new compositor
    // may be created. Reaching the cap is logged once until the use drops again
    private static bool HasVideoMemoryFor(double[] loads, long adapter)
    {
        var memory = VideoMemoryBudget.Query(adapter);
        // When the budget cannot be queried the cap counts as not reached.
        var intolerable = memory != null && memory.GetValueOrDefault().Share >= VideomemoryCap;
        if (intolerable && !VideomemoryPressed)
            ProgramCore.LogManager.Logging(AppNotification.RenderCompositorBalanced, [$"no new compositor, video memory {memory}", Format(loads)]);
        // The flag is updated on every query, so the next time the cap is reached it is logged
        // again.
        VideomemoryPressed = intolerable;
        return !intolerable;
    }

    private static string Format(double[] x) => string.Join(' ', x.Select(static p => p.ToString("P0", System.Globalization.CultureInfo.InvariantCulture)));

    private static async Task Go(MainWindow window, int index, string action, double[] loads, long adapter)
    {
        // The flag and the later cooldown are only touched on the UI thread, since the await
        // resumes on the captured context.
        MoveInFlight = true;
        try
        {
            var moved = await CompositorPool.MoveToAsync(window, index, adapter).ConfigureAwait(true);
            ProgramCore.LogManager.Logging(AppNotification.RenderCompositorBalanced, [$"{(moved ? action : action + " failed")}, window at {window.Position}", Format(loads)]);
        }
        catch (Exception x) { ProgramCore.LogManager.Logging(AppNotification.RenderError, x); }
        finally { MoveInFlight = false; SplitCooldown = DateTime.UtcNow.AddSeconds(6); }
    }

    /// <summary>Every visible main window whose render thread pools allow a move. Each
    /// entry has the window's compositor, the compositor ticks its pools took since the
    /// last pass, and the adapter of its monitor when that is measured</summary>
    private static List<WindowLoad> CollectWindows(int compositorCount)
    {
        var result = new List<WindowLoad>();
        if (Application.Current?.ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime) return result;
        var windows = lifetime.Windows.OfType<MainWindow>();
        bool measureMonitor = RenderTuning.UseMonitorAdapter && CompositorPool.SupportsAdapters;
        foreach (var window in windows)
        {
            long ticks = 0;
            bool movable = true;
            foreach (var pool in window.RenderThreadPools)
            {
                // Taking the ticks resets them, so each pass sees only the ticks since the last
                // pass.
                pool.DisposeRetired();
                ticks += pool.TakeCompositorTicks();
                movable &= pool.CanMoveBetweenCompositors;
            }
            var index = CompositorPool.GetIndex(window);
            // Windows whose compositor index falls outside the measured loads, e.g. a compositor
            // added after TakeLoads, are left out for this pass.
            if (window.IsVisible && movable && index >= 0 && index < compositorCount)
                result.Add(new WindowLoad(window, index, ticks, measureMonitor ? WindowMonitorAdapter(window) : 0));
        }
        return result;
    }

    /// <summary>The adapter of the window's monitor, once it is the same on two passes
    /// in a row; 0 otherwise</summary>
    private static long WindowMonitorAdapter(MainWindow window)
    {
        long adapter = CompositorPool.GetWindowAdapter(window);
        var seen = WindowAdapters.GetValue(window, static _ => new System.Runtime.CompilerServices.StrongBox<long>());
        // The first reading of a window compares against 0, so a new window reports no adapter
        // until a second pass gives the same value.
        bool stable = adapter == seen.Value;
        seen.Value = adapter;
        return stable ? adapter : 0;
    }

    /// <summary>A main window with its compositor, its cost and its monitor's adapter</summary>
    private sealed record WindowLoad(MainWindow Window, int Index, long Cost, long MonitorAdapter);

    /// <summary>A proposed move of a window from one compositor to another</summary>
    private sealed record PendingMove(
        int Source,
        int Target,
        string Kind,
        long Adapter,
        bool Critical,
        double[] Loads,
        long Since,
        string Detail = "");
}
