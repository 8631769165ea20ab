/*
 * Adapts a Prop instrument source for a symbol selector. The constructor subscribes to the
 * source's InstrumentsChanged event, and each change is raised again as SymbolsChanged with this
 * object as sender and empty args. Symbols are read straight from the source's Instruments list.
 * Dispose removes that subscription once.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Prop.Instruments;

namespace TradeApp.ViewModels.Controls.SymbolsSelector
{
    internal sealed class PropBraroroSymbolsSelectorSource : IDisposable
    {
        private readonly IPropBraroroInstrumentSource _source;
        private bool _disposed;
        /// <summary>
        /// Backing delegate for the custom event accessors; it is null when there are no listeners,
        /// and the handler below invokes it only when it is set.
        /// </summary>
        private EventHandler? _symbolsChanged;

        /// <summary>
        /// Creates selector source over Prop instrument source.
        /// </summary>
        internal PropBraroroSymbolsSelectorSource(IPropBraroroInstrumentSource source)
        {
            ArgumentNullException.ThrowIfNull(source);
            _source = source;
            _source.InstrumentsChanged += OnSourceInstrumentsChanged;
        }

        /// <summary>
        /// Raised when source instruments list changed.
        /// </summary>
        public event EventHandler? SymbolsChanged
        {
            add => _symbolsChanged += value;
            remove => _symbolsChanged -= value;
        }

        /// <summary>
        /// Returns synchronized instruments snapshot.
        /// </summary>
        public IReadOnlyList<Symbol> GetSymbols()
            => _source.Instruments;

        /// <summary>
        /// Releases source subscription.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set before unsubscribing, so a second Dispose returns at the guard and
            // never detaches twice.
            _disposed = true;
            _source.InstrumentsChanged -= OnSourceInstrumentsChanged;
        }

        private void OnSourceInstrumentsChanged(object? sender, EventArgs e)
            => _symbolsChanged?.Invoke(this, EventArgs.Empty);
    }
}
