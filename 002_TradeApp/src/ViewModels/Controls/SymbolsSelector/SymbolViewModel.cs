/*
 * Wraps a trading Symbol for display in a symbol selector, computing its title parts, listing
 * time, text brush and exchange details once in the constructor. Instruments on the Prop exchange
 * take a short path: they use the symbol's own title and description and leave the other fields
 * empty or null. Other symbols split into base and quote text, format a listing time, and read the
 * connection flag and icon from the global exchange storage. Equality and hashing delegate to the
 * wrapped Symbol, so two wrappers of equal symbols count as the same item.
 */
using Avalonia.Media;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using Braroro.Enums;
using Braroro.Utils; 
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Svg.Skia;
using Avalonia.Controls;
using ReactiveUI;

namespace TradeApp.ViewModels.Controls.SymbolsSelector
{
    internal sealed class SymbolViewModel : ViewModelBase, IEquatable<SymbolViewModel>
    {
        private bool _isBraroroConnection;
        private SvgImage? _exchangeIcon;
        private readonly Symbol _source;
        private bool _isVisible;
        private string _baseAssetTitle;
        private string _quoteAssetTitle;
        private string _listingTime;
        private SolidColorBrush _baseAssetForeground;
        private readonly bool _isPropInstrument;
        
        public SymbolViewModel(Symbol symbol)
        {
            _source = symbol;
            // Fixed at construction; IsPropInstrument, IsCryptoInstrument, Description,
            // IsPrelisting and ItemHeight all branch on it.
            _isPropInstrument = Source.Exchange == ExchangeType.Prop;
            
            if (IsPropInstrument)
            {
                BaseAssetTitle = Source.Title;
                QuoteAssetTitle = string.Empty;
                ListingTime = string.Empty;
                BaseAssetForeground = null;
                IsBraroroConnection = false;
                ExchangeIcon = null;
                // Returning here means the exchange storage lookup below is never made for Prop
                // instruments.
                return;
            }
            
            var isPerpetual = Source.ContractType == ContractType.Perpetual;
            // Perpetual contracts show base and quote apart, and a spot symbol adds a slash to the
            // base: base BTC, quote USDT gives BTC/ and USDT. A non-spot perpetual gives BTC and
            // USDT. Other contracts show the full title with an empty quote.
            BaseAssetTitle = isPerpetual
                ? $"{Source.BaseAsset}{(Source.Type == SymbolType.Spot ? "/" : string.Empty)}"
                : Source.Title;

            QuoteAssetTitle = isPerpetual ? Source.QuoteAsset : string.Empty;

            var listingDate = symbol.GetListingDateTime();
            if (listingDate != null)
            {
                // A listing dated today shows its time, e.g. 14:30, while other dates show day and
                // month, e.g. 05.03. Invariant culture keeps the separators fixed regardless of
                // user locale.
                ListingTime = listingDate.Value.Date == DateTime.Today ?
                    listingDate.Value.ToString("HH:mm", CultureInfo.InvariantCulture) :
                    listingDate.Value.ToString("dd.MM", CultureInfo.InvariantCulture);
            }
            else
            {
                ListingTime = string.Empty;
            }

            // IsPrelisting reads Source, which is already assigned, so pre-trading symbols get the
            // text_03 brush and all others text_01.
            BaseAssetForeground = IsPrelisting
                ? ColorsUtility.GetBrush("text_03_brush")
                : ColorsUtility.GetBrush("text_01_brush");
            
            // Both lookups index the storage by the symbol's exchange; the null-forgiving operator
            // assumes the storage exists before any non-Prop symbol is wrapped.
            IsBraroroConnection = TradingCore.ExchangeStorage![symbol.Exchange].IsBraroro;
            ExchangeIcon = TradingCore.ExchangeStorage[symbol.Exchange].Icon;
        }

        public Symbol Source => _source;

        public bool IsVisible
        {
            get => _isVisible;
            set => _isVisible = value;
        }

        public string BaseAssetTitle
        {
            get => _baseAssetTitle;
            private set => _baseAssetTitle = value;
        }

        public string QuoteAssetTitle
        {
            get => _quoteAssetTitle;
            private set => _quoteAssetTitle = value;
        }

        public string Description
        {
            get
            {
                if (IsPropInstrument)
                {
                    return Source.Description;
                }
                
                // Joins the exchange display name and the symbol type label with one space.
                return Source.Exchange.GetDisplayName() + " " + Source.Type.GetLabel();
            }
        }

        public bool IsPrelisting
        {
            get
            {
                if (IsPropInstrument)
                {
                    return false;
                }
                
                // Only a non-Prop symbol whose status is PreTrading counts as prelisting.
                return this.Source.Status == TradeStatus.PreTrading;
            }
        }

        public string ListingTime
        {
            get => _listingTime;
            private set => _listingTime = value;
        }

        public SolidColorBrush BaseAssetForeground
        {
            get => _baseAssetForeground;
            private set => _baseAssetForeground = value;
        }

        internal bool IsPropInstrument => _isPropInstrument;

        internal bool IsCryptoInstrument => !_isPropInstrument;

        /// <summary>
        /// Prop rows are 28 units tall and all others 24.
        /// </summary>
        internal double ItemHeight => IsPropInstrument ? 28.0 : 24.0;

        internal bool IsBraroroConnection
        {
            get => _isBraroroConnection;
            // RaiseAndSetIfChanged writes and notifies only when the value differs.
            set => this.RaiseAndSetIfChanged(ref _isBraroroConnection, value);
        }

        internal SvgImage? ExchangeIcon
        {
            get => _exchangeIcon;
            set => this.RaiseAndSetIfChanged(ref _exchangeIcon, value);
        }
        
        public override bool Equals(object? obj)
        {
            // The reference check is tried first. Then an object that is not a SymbolViewModel
            // becomes null and compares unequal.
            return ReferenceEquals(this, obj) || Equals(obj as SymbolViewModel);
        }

        public override int GetHashCode()
        {
            // Uses the wrapped symbol's hash so that wrappers equal under Equals also hash alike.
            return Source.GetHashCode();
        }

        public bool Equals(SymbolViewModel? other)
        {
            if (other is null)
            {
                return false;
            }

            return Source.Equals(other.Source);
        }
    }
}
