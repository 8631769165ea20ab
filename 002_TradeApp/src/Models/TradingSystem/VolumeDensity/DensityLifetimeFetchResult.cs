/*
 * Reports the outcome of a density lifetime fetch. Success carries a snapshot and no message. Fail
 * carries the given status, an optional message and no snapshot. The private constructor means
 * results are made only through these two factories.
 */
using Braroro.Enums;
using Braroro.Utils;



namespace TradeApp.Models.TradingSystem.VolumeDensity;

internal sealed class DensityLifetimeFetchResult
{
	private DensityLifetimeFetchResult(DensityLifetimeFetchStatus status, DensityLifetimeSnapshot? snapshot, string? message)
	{
		Status   = status;
		Snapshot = snapshot;
		Message  = message;
	}

	public DensityLifetimeFetchStatus  Status   { get; }
	public DensityLifetimeSnapshot?    Snapshot { get; }
	public string?                     Message  { get; }

	public static DensityLifetimeFetchResult Success(DensityLifetimeSnapshot snapshot) =>
		new(DensityLifetimeFetchStatus.Success, snapshot, null);

	public static DensityLifetimeFetchResult Fail(DensityLifetimeFetchStatus status, string? message = null) =>
		new(status, null, message);
}
