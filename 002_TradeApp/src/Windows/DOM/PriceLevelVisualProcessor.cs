using Avalonia.Input;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.Windows.DOM
{
    /// <summary>
    /// Provides DOM view price level processing methods.
    /// </summary>
    internal static class PriceLevelVisualProcessor
    {
        #region Methods

        /// <summary>
        /// DOM view mouse down processing.
        /// </summary>
        /// <param name="domViewModel">The <see cref="DomViewModel"/>.</param>
        /// <param name="point">The <see cref="PointerPoint"/> with mouse coordinates.</param>
        /// <param name="processDirectRemoving">Enables direct removing with active signal level processing.</param>
        /// <returns>True if price level is added, otherwise, false.</returns>
        internal static bool ProcessMouseDown(DomViewModel domViewModel, PointerPoint? point, bool processDirectRemoving = false)
        {
            var symbol = domViewModel.Symbol;

            if (symbol == null)
                return false;

            // Level mode places Simple levels; otherwise signal mode places Signal levels.
            var type = DomViewModel.IsLevelsProcessing ? PriceLevelType.Simple : PriceLevelType.Signal;

            #region PriceLevels processing

            if ((DomViewModel.IsLevelsProcessing || DomViewModel.IsSignalLevelsProcessing) && point != null)
            {
                // calculation
                var priceLong = domViewModel.YToPrice((int)point.Value.Position.Y);

                var priceLevel = symbol.PriceLevels[priceLong];

                // removing
                if (priceLevel != null)
                {
                    // An ordinary remove happens when the clicked level belongs to the other mode,
                    // e.g. a Simple level clicked while signal levels are being placed.
                    var doRemoving = priceLevel.Type == PriceLevelType.Simple && DomViewModel.IsSignalLevelsProcessing
                        || priceLevel.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert && DomViewModel.IsLevelsProcessing;

                    var doDirectRemoving = processDirectRemoving
                        && (priceLevel.Type == PriceLevelType.Simple && DomViewModel.IsLevelsProcessing
                            || priceLevel.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert && DomViewModel.IsSignalLevelsProcessing);

                    if (doRemoving || doDirectRemoving)
                    {
                        // If a level of the current type cannot be created, the click is consumed
                        // without removing anything, so removal does not go ahead when no
                        // replacement can follow.
                        if (doRemoving && !symbol.PriceLevels.ValidateCreation(type))
                            return true;

                        // removing existing price level
                        symbol.PriceLevels.Remove(new[] { priceLevel }, false);
                        priceLevel = null;
                        // Once a level has been removed, a direct remove click stays a pure remove
                        // only when the direct rule caused it; after an ordinary remove the same
                        // click can place a new level.
                        processDirectRemoving &= doDirectRemoving;
                    }
                    else
                    {
                        // A same-mode click on an activated signal level (Signal or ServerAlert) only
                        // resets its active state and keeps the level.
                        if (priceLevel.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert && priceLevel.IsActivated)
                            symbol.PriceLevels.ResetActiveState(priceLevel);
                    }
                }
                else
                {
                    // With no level at this price there is nothing to remove directly, so the
                    // click may add one.
                    processDirectRemoving = false;
                }

                // adding new price level
                if (priceLevel == null && !processDirectRemoving && priceLong > 0)
                {
                    var newPriceLevel = new PriceLevel(type, symbol.TickSizeCount)
                    {
                        SymbolName = symbol.Name,
                        ExchangeType = symbol.Exchange,
                        SymbolType = symbol.Type,
                        PriceLong = priceLong
                    };
                    symbol.PriceLevels.AddNewLevelAsync(newPriceLevel);
                }

                // Any click in either mode counts as handled, even when nothing was added.
                return true;
            }

            #endregion

            return false;
        }

        #endregion
    }
}
