using Avalonia.Threading;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// The density-lifetime overlay shown while its hot key is held: the levels loaded for it, the
/// quote rows they fall on, and the timer that hides it when no key-up arrives.
/// </summary>
internal sealed partial class DomViewModel
{
    /// <summary>How long the overlay stays up when the key-up that clears it is lost.</summary>
    private static readonly TimeSpan DensityLifetimeOverlayTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The levels the overlay shows, replaced as a whole (never changed in place).</summary>
    private IReadOnlyList<DensityLifetimeItem> _densityLifetimeItems = [];

    private IReadOnlyList<DensityLifetimeItem> GetDensityLifetimeItems() => Volatile.Read(ref _densityLifetimeItems);

    private void UpdateDensityLifetimeItems(IReadOnlyList<DensityLifetimeItem> items) => Volatile.Write(ref _densityLifetimeItems, items);

    /// <summary>
    /// Loads the levels for the overlay just shown, then hides it once the timeout passes; a new
    /// press or a key-up cancels the token and with it both the load and the hide.
    /// </summary>
    private async Task HideDensityLifetimeOverlayAfterDelay(CancellationToken token)
    {
        try
        {
            await LoadDensityLifetimeAsync(token).ConfigureAwait(false);
            await Task.Delay(DensityLifetimeOverlayTimeout, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        Dispatcher.UIThread.Post(ClearInactiveDensityLifetimeMarkers);
    }

    /// <summary>The visible row a level's price falls on (rounded to the quotes' scale as the ladder rounds it), if shown.</summary>
    private static bool TryGetQuotePriceIndex(long price, VisibleQuotes quotes, out long rowPrice)
    {
        rowPrice = VisibleQuotes.GetRowPrice(price, quotes.BestAsk, quotes.RenderScalePrice);
        return quotes.ContainsKey(rowPrice);
    }
}
