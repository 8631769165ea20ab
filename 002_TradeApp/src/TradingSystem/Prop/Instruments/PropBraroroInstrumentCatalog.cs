/*
 * Keeps the current Prop instrument set as an immutable snapshot that is swapped as one reference,
 * so readers see either the whole old set or the whole new one. Replace checks and indexes the
 * incoming instruments by ID and by symbol, swaps the snapshot in, disposes the instruments of the
 * snapshot it replaced, then raises InstrumentsChanged. Lookups and the Instruments list read the
 * snapshot with Volatile.Read and take no lock. Dispose swaps in the shared empty snapshot and
 * disposes the live instruments once.
 */
#pragma warning disable CS1591

using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace TradeApp.TradingSystem.Prop.Instruments;

using Models.TradingSystem;

internal sealed class PropBraroroInstrumentCatalog : IPropBraroroInstrumentSource, IDisposable
{
	private CatalogSnapshot _catalog = CatalogSnapshot.Empty;
	/// <summary>
	/// 0 while live, 1 once disposed; an int so it can be set with Interlocked.Exchange.
	/// </summary>
	private int _disposed;

	public event EventHandler? InstrumentsChanged;

	public IReadOnlyList<PropBraroroSymbol> Instruments => Volatile.Read(ref _catalog).Instruments;

	public void Dispose()
	{
		// Only the first call sees 0, so the instruments are not disposed twice by repeated or
		// concurrent calls.
		if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
		Interlocked.Exchange(ref _catalog, CatalogSnapshot.Empty).Dispose();
	}

	public bool TryGetBySymbol(Symbol symbol, out PropBraroroSymbol instrument)
	{
		ArgumentNullException.ThrowIfNull(symbol);
		return Volatile.Read(ref _catalog).BySymbol.TryGetValue(symbol, out instrument!);
	}

	internal void Replace(IEnumerable<PropBraroroSymbol> instruments)
	{
		ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) == 1, this);
		ArgumentNullException.ThrowIfNull(instruments);
		PropBraroroSymbol[] array = instruments.ToArray();
		var byId = new Dictionary<int, PropBraroroSymbol>(array.Length);
		var bySymbol = new Dictionary<Symbol, PropBraroroSymbol>(array.Length);
		foreach (PropBraroroSymbol instrument in array)
		{
			// Both checks throw before the swap, so on bad input the old snapshot stays in place
			// and no event is raised.
			if (instrument == null) throw new ArgumentException("The Prop instrument collection cannot contain null values.", nameof(instruments));
			if (!byId.TryAdd(instrument.Id, instrument)) throw new InvalidDataException("Duplicate Prop symbol ID '" + instrument.Id.ToString(CultureInfo.InvariantCulture) + "'.");
			// Symbols that compare equal keep the first instrument without error; only duplicate
			// IDs are rejected.
			bySymbol.TryAdd(instrument, instrument);
		}
		var replacement = new CatalogSnapshot(array, byId, bySymbol);
		// The event is raised after the swap, so handlers that read Instruments see the new set.
		Interlocked.Exchange(ref _catalog, replacement).Dispose();
		InstrumentsChanged?.Invoke(this, EventArgs.Empty);
	}

	internal bool TryGetById(int id, out PropBraroroSymbol instrument) => Volatile.Read(ref _catalog).ById.TryGetValue(id, out instrument!);

	private sealed class CatalogSnapshot
	{
		/// <summary>
		/// Shared by the field default and Dispose; disposing it loops over an empty array and does
		/// nothing.
		/// </summary>
		internal static readonly CatalogSnapshot Empty = new(Array.Empty<PropBraroroSymbol>(), new Dictionary<int, PropBraroroSymbol>(), new Dictionary<Symbol, PropBraroroSymbol>());
		internal CatalogSnapshot(PropBraroroSymbol[] instruments, Dictionary<int, PropBraroroSymbol> byId, Dictionary<Symbol, PropBraroroSymbol> bySymbol)
		{
			Instruments = Array.AsReadOnly(instruments); ById = new ReadOnlyDictionary<int, PropBraroroSymbol>(byId); BySymbol = new ReadOnlyDictionary<Symbol, PropBraroroSymbol>(bySymbol);
		}
		internal ReadOnlyCollection<PropBraroroSymbol> Instruments { get; }
		internal ReadOnlyDictionary<int, PropBraroroSymbol> ById { get; }
		internal ReadOnlyDictionary<Symbol, PropBraroroSymbol> BySymbol { get; }
		internal void Dispose() { foreach (PropBraroroSymbol instrument in Instruments) instrument.Dispose(); }
	}
}
