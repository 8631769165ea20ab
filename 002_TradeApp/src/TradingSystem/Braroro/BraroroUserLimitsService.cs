/*
 * Keeps a cached copy of the user's limits, loads it through the injected fetch delegate and
 * reports Limits, IsLoading and Error changes to bindings. RefreshAsync shares one in-flight load
 * among callers, FetchAsync settles it under the lock, and Apply pushes limits in directly. A
 * generation counter, bumped only by Reset, voids older work, while a revision counter, bumped by
 * Apply and Invalidate, marks fetched data as possibly stale. Locally tracked crossing and signal
 * counts override fetched ones through Reconcile, and notifications are raised after gate is
 * released.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TradeApp.Core;
using TradeApp.Models.TradingSystem.BraroroLK;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroUserLimitsService : INotifyPropertyChanged
{
    /// <summary>
    /// Invalidate waits this long before refetching, so each new invalidation cancels the previous
    /// delay and closely spaced calls collapse into one fetch.
    /// </summary>
    private static readonly TimeSpan CommandReconcileDelay = TimeSpan.FromMilliseconds(300);

    private readonly Func<Task<BraroroUserLimits?>> fetch;
    private readonly Lock gate = new();
    /// <summary>
    /// Set together while a load is in flight and cleared together when it settles or is reset.
    /// </summary>
    private Task<BraroroUserLimits>? task;
    private TaskCompletionSource<BraroroUserLimits>? completion;
    /// <summary>
    /// While true, GetForValidationAsync will not return the cached Limits.
    /// </summary>
    private bool awaitingFreshState;
    private CancellationTokenSource? reconcileCts;
    private Task? reconcileTask;
    /// <summary>
    /// FetchAsync compares these with values captured at its start: a generation change voids the
    /// fetch, and a revision change means newer data arrived or was requested meanwhile.
    /// </summary>
    private int generation;
    private int revision;
    private int? trackedCrossingCount;
    private int? trackedSignalCount;

    internal BraroroUserLimitsService(Func<Task<BraroroUserLimits?>> fetch)
    {
        this.fetch = fetch;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public BraroroUserLimits? Limits { get; private set; }

    public bool IsLoading { get; private set; }

    public string? Error { get; private set; }

    internal Task<BraroroUserLimits> RefreshAsync()
    {
        TaskCompletionSource<BraroroUserLimits> source;
        int refreshGeneration, refreshRevision;
        lock (gate)
        {
            // Concurrent callers join the same task, so they trigger one fetch.
            if (task != null) return task;
            // Continuations run asynchronously because the source is completed while gate is held.
            source = new(TaskCreationOptions.RunContinuationsAsynchronously);
            task = source.Task;
            completion = source;
            IsLoading = true;
            Error = null;
            (refreshGeneration, refreshRevision) = (generation, revision);
        }
        NotifyStateChanged();
        _ = FetchAsync(source, refreshGeneration, refreshRevision);
        return source.Task;
    }

    internal async Task<BraroroUserLimits> GetForValidationAsync()
    {
        int requestedGeneration;
        lock (gate) requestedGeneration = generation;

        while (true)
        {
            Task? pending = null;
            lock (gate)
            {
                if (requestedGeneration != generation)
                    throw new OperationCanceledException();
                // A scheduled reconcile is awaited before a running fetch, since that fetch may
                // predate the invalidation; the loop re-checks state after each wait.
                if (reconcileCts != null && reconcileTask != null)
                    pending = reconcileTask;
                else if (task != null)
                    pending = task;
                else if (Limits != null && !awaitingFreshState)
                    return Limits;
            }

            // A failed refresh surfaces here as its exception, while the reconcile task never
            // throws because ScheduleReconcileAsync catches everything.
            await (pending ?? RefreshAsync()).ConfigureAwait(false);
        }
    }

    internal void Apply(BraroroUserLimits limits)
    {
        lock (gate)
        {
            revision++;
            limits = Reconcile(limits);
            Limits = limits; Error = null; IsLoading = false;
            awaitingFreshState = false;
            reconcileCts?.Cancel();
            reconcileCts = null; reconcileTask = null;
            completion?.TrySetResult(limits);
            completion = null; task = null;
        }
        NotifyStateChanged();
    }

    internal void ApplyTrackedCount(int count, int? storedCount = null)
    {
        lock (gate)
        {
            trackedCrossingCount = count;
            // A null storedCount keeps the previously tracked signal count.
            trackedSignalCount = storedCount ?? trackedSignalCount;
            // Skips the clone and notification when counts already match, e.g. count 4 with
            // Limits.CrossingsCreated 4 and no tracked signal count.
            if (Limits == null ||
                Limits.CrossingsCreated == count &&
                (!trackedSignalCount.HasValue ||
                 Limits.SignalsCreated == trackedSignalCount.Value))
                return;
            Limits = Reconcile(Limits);
        }
        NotifyStateChanged();
    }

    internal void Reset()
    {
        lock (gate)
        {
            generation++;
            reconcileCts?.Cancel();
            reconcileCts = null; reconcileTask = null;
            completion?.TrySetCanceled();
            completion = null; task = null;
            // GetForValidationAsync must then wait for a fetch or Apply before returning limits.
            awaitingFreshState = true;
            trackedCrossingCount = trackedSignalCount = null;
            Limits = null; Error = null; IsLoading = false;
        }
        NotifyStateChanged();
    }

    internal void Invalidate()
    {
        lock (gate)
        {
            revision++;
            awaitingFreshState = true;
            trackedCrossingCount = trackedSignalCount = null;
            reconcileCts?.Cancel();
            reconcileCts = new CancellationTokenSource();
            // The cancelled earlier run leaves these fields alone in its finally block, because
            // they no longer reference its source.
            reconcileTask = ScheduleReconcileAsync(reconcileCts);
        }
    }

    private async Task ScheduleReconcileAsync(CancellationTokenSource scheduled)
    {
        try
        {
            await Task.Delay(CommandReconcileDelay, scheduled.Token).ConfigureAwait(false);
            Task? fetchTask;
            // Waits out a fetch that began before the invalidation so RefreshAsync starts a new
            // one rather than joining it; that fetch's failure is ignored.
            lock (gate) fetchTask = task;
            if (fetchTask != null)
            {
                try { await fetchTask.ConfigureAwait(false); }
                catch (Exception) { }
            }
            scheduled.Token.ThrowIfCancellationRequested();
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (gate)
                if (ReferenceEquals(reconcileCts, scheduled))
                {
                    reconcileCts = null; reconcileTask = null;
                }
            scheduled.Dispose();
        }
    }

    private async Task FetchAsync(
        TaskCompletionSource<BraroroUserLimits> completion,
        int generation,
        int revision)
    {
        BraroroUserLimits? result = null;
        Exception? failure = null;
        try
        {
            result = await fetch().ConfigureAwait(false)
                ?? throw new InvalidOperationException(ProgramCore.Localizer["PublicWalletConnectionFailed"]);
        }
        catch (Exception ex) { failure = ex; }

        lock (gate)
        {
            // The service was reset after this fetch began, so state stays as Reset left it.
            if (this.generation != generation)
            {
                completion.TrySetCanceled();
                return;
            }
            // Only the current load clears the loading fields, so an older completion cannot clear
            // a newer task.
            if (ReferenceEquals(task, completion.Task))
            {
                IsLoading = false;
                task = null;
                this.completion = null;
            }
            // A newer revision with cached Limits wins over both the fetched result and any
            // failure.
            if (this.revision != revision && Limits != null)
            {
                completion.TrySetResult(Limits);
            }
            else if (failure != null)
            {
                Error = failure.Message;
                completion.TrySetException(failure);
            }
            else
            {
                Limits = Reconcile(result!);
                Error = null;
                // True when the revision changed but nothing was cached, so the result is kept yet
                // still treated as possibly stale.
                awaitingFreshState = this.revision != revision;
                completion.TrySetResult(Limits);
            }
        }
        NotifyStateChanged();
    }

    private BraroroUserLimits Reconcile(BraroroUserLimits source)
    {
        // Clones instead of changing the caller's object: fetched CrossingsCreated 3 with tracked
        // 5 yields a copy showing 5, and an untracked SignalsCreated keeps its fetched value.
        if (!trackedCrossingCount.HasValue && !trackedSignalCount.HasValue) return source;
        var limits = source.Clone();
        limits.CrossingsCreated = trackedCrossingCount ?? source.CrossingsCreated;
        limits.SignalsCreated = trackedSignalCount ?? source.SignalsCreated;
        return limits;
    }

    private void NotifyStateChanged()
    {
        PropertyChanged?.Invoke(this, new(nameof(Limits)));
        PropertyChanged?.Invoke(this, new(nameof(IsLoading)));
        PropertyChanged?.Invoke(this, new(nameof(Error)));
    }
}
