/*
 * Combines a sliding-window rate limiter, supplied by a subclass through AcquireLease, with a
 * manual block deadline stored as Unix milliseconds. Callers call AcquireOrThrowAsync before each
 * request. RejectUntil and BlockFor move the deadline forward, tell subscribers when the state
 * turns blocked, and schedule a delayed check that reports unblocking. A session counter makes
 * pending delayed checks stale after Reset, Dispose or a newer schedule. Subscriber callbacks are
 * stored by id under a lock and invoked outside it, with their exceptions swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Exchanges.RateLimiting;

internal abstract class SlidingWindowRequestLimiterBase : IDisposable, IRateLimitBlockStateNotifier, IRateLimitResettable {
	#region Variables

	private readonly Lock blockedStateSyncRoot = new();
	private readonly Dictionary<int, Action<bool>> blockedStateCallbacks = [];

	/// <summary>
	/// Block deadline in Unix milliseconds; zero or any past value means not blocked.
	/// </summary>
	private long rejectedUntilMs;
	/// <summary>
	/// Incremented by every schedule, Reset and Dispose; a delayed check notifies only if the
	/// number it captured is still current.
	/// </summary>
	private int sessionNumber;
	private int callbackNumber;
	private int disposed;

	#endregion

	#region Constructors

	protected SlidingWindowRequestLimiterBase() {
	}

	#endregion

	#region Public properties

	public bool IsBlocked => RemainingBlockTime() > TimeSpan.Zero;

	#endregion

	#region Public methods

	public void ThrowIfBlocked() {
		if (IsBlocked)
			throw DefaultRestException.TooManyRequestsWebAppException;
	}

	/// <summary>
	/// The subscriber gets the current state at once, then each transition until the returned
	/// handle is disposed.
	/// </summary>
	public IDisposable SubscribeBlockedStateChanged(Action<bool> callback) {
		ArgumentNullException.ThrowIfNull(callback);

		int callbackId = Interlocked.Increment(ref callbackNumber);
		lock (blockedStateSyncRoot) {
			blockedStateCallbacks[callbackId] = callback;
		}

		try {
			callback(IsBlocked);
		} catch {
			// An UI or another subscriber should not break the limiter.
		}
		return new BlockedStateChangedSubscription(this, callbackId);
	}

	/// <summary>
	/// The manual block is checked before AcquireLease, so while blocked the subclass limiter is
	/// never asked for a permit.
	/// </summary>
	public Task AcquireOrThrowAsync(CancellationToken token) {
		token.ThrowIfCancellationRequested();
		if (RemainingBlockTime() > TimeSpan.Zero)
			throw DefaultRestException.TooManyRequestsWebAppException;

		using RateLimitLease lease = AcquireLease();
		if (!lease.IsAcquired)
			throw DefaultRestException.TooManyRequestsWebAppException;
		return Task.CompletedTask;
	}

	public void RejectUntil(long rejectedUntilMs) {
		bool blockedStateChanged = false;
		lock (blockedStateSyncRoot) {
			long currentRejectedUntilMs = Interlocked.Read(ref this.rejectedUntilMs);
			// The deadline only moves forward, so a shorter block never cuts a longer one short.
			if (currentRejectedUntilMs >= rejectedUntilMs)
				return;
			Interlocked.Exchange(ref this.rejectedUntilMs, rejectedUntilMs);
			long currentTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// True only when crossing from unblocked to blocked: with now 1000 and new 5000, an
			// old value of 0 gives true, an old value of 3000 gives false.
			blockedStateChanged = currentRejectedUntilMs <= currentTimeMs && rejectedUntilMs > currentTimeMs;
		}
		if (blockedStateChanged)
			NotifyBlockedStateChanged(true);
		ScheduleUnblockedCheck();
	}

	public void BlockFor(TimeSpan duration) {
		DateTimeOffset rejectedUntil = DateTimeOffset.UtcNow;
		rejectedUntil = rejectedUntil.Add(duration);
		RejectUntil(rejectedUntil.ToUnixTimeMilliseconds());
	}

	/// <summary>
	/// Bumping the session stops any pending delayed check from sending a second false after this
	/// notification.
	/// </summary>
	public void Reset() {
		bool wasBlocked = IsBlocked;
		Interlocked.Exchange(ref rejectedUntilMs, 0);
		Interlocked.Increment(ref sessionNumber);
		ResetCore();
		if (wasBlocked)
			NotifyBlockedStateChanged(false);
	}

	public void Dispose() {
		if (Interlocked.Exchange(ref disposed, 1) != 0)
			return;

		Interlocked.Increment(ref sessionNumber);
		lock (blockedStateSyncRoot) {
			blockedStateCallbacks.Clear();
		}
		DisposeCore();
	}

	#endregion

	#region Protected methods

	protected abstract RateLimitLease AcquireLease();

	protected abstract void ResetCore();

	protected abstract void DisposeCore();

	/// <summary>
	/// QueueLimit 0 makes an over-limit request fail at once instead of waiting for a permit.
	/// </summary>
	protected static SlidingWindowRateLimiter CreateSlidingWindowLimiter(int permitLimit, TimeSpan window, int segmentsPerWindow) => new(new SlidingWindowRateLimiterOptions {
		PermitLimit = permitLimit,
		Window = window,
		SegmentsPerWindow = segmentsPerWindow,
		QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
		QueueLimit = 0,
		AutoReplenishment = true
	});

	#endregion

	#region Private methods

	private TimeSpan RemainingBlockTime() {
		long rejectedUntilMs = Interlocked.Read(ref this.rejectedUntilMs);
		long currentTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		if (rejectedUntilMs <= currentTimeMs)
			return TimeSpan.Zero;
		return TimeSpan.FromMilliseconds(rejectedUntilMs - currentTimeMs);
	}

	private void UnsubscribeBlockedStateChanged(int callbackId) {
		lock (blockedStateSyncRoot) {
			blockedStateCallbacks.Remove(callbackId);
		}
	}

	private void NotifyBlockedStateChanged(bool isBlocked) {
		Action<bool>[] callbacks;
		lock (blockedStateSyncRoot) {
			// Copying under the lock lets callbacks subscribe or unsubscribe while they run,
			// without changing the collection being iterated.
			callbacks = new Action<bool>[blockedStateCallbacks.Count];
			blockedStateCallbacks.Values.CopyTo(callbacks, 0);
		}

		foreach (Action<bool> callback in callbacks) {
			try {
				callback(isBlocked);
			} catch {
				// The limiter must not break after exception in callback.
			}
		}
	}

	private void ScheduleUnblockedCheck() {
		long rejectedUntilMs = Interlocked.Read(ref this.rejectedUntilMs);
		long delayMs = rejectedUntilMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// Capturing the incremented value makes every earlier scheduled check stale, so only the
		// latest deadline can report unblocking.
		int capturedSessionNumber = Interlocked.Increment(ref sessionNumber);
		if (delayMs <= 0) {
			if (!IsBlocked)
				NotifyBlockedStateChanged(false);
			return;
		}

		_ = Task.Run(async () => {
			try {
				await Task.Delay(TimeSpan.FromMilliseconds(delayMs)).ConfigureAwait(false);
			} catch {
				return;
			}

			if (capturedSessionNumber != Volatile.Read(ref sessionNumber))
				return;
			// The deadline may have been extended after this check was scheduled, but before it
			// ran.
			if (IsBlocked)
				return;
			NotifyBlockedStateChanged(false);
		});
	}

	#endregion

	#region Nested types

	private sealed class BlockedStateChangedSubscription : IDisposable {
		private readonly SlidingWindowRequestLimiterBase limiter;
		private readonly int callbackId;
		private int disposed;

		public BlockedStateChangedSubscription(SlidingWindowRequestLimiterBase limiter, int callbackId) {
			this.limiter = limiter;
			this.callbackId = callbackId;
		}

		public void Dispose() {
			// The exchange makes repeated Dispose calls unsubscribe only once.
			if (Interlocked.Exchange(ref disposed, 1) == 0)
				limiter.UnsubscribeBlockedStateChanged(callbackId);
		}
	}

	#endregion
}
