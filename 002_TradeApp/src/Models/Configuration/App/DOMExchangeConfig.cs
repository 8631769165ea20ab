/*
 * Groups the spot and futures threshold configs of one exchange, creating each on first use and
 * returning the same instance afterwards. LoadFromDB and SaveToDB pass the context to the spot
 * config, then to the futures config, then to the base class. GetSymbolTypeSettings picks which of
 * the two configs a caller gets.
 */
using System;
using ReactiveUI;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Models.Configuration.App
{
    sealed class DOMExchangeConfig : BaseDOMExchangeConfig
    {
        private DOMExchangeBySymbolTypeConfig spotSettings;
        private DOMExchangeBySymbolTypeConfig futuresSettings;
        public DOMExchangeConfig(ExchangeType exchangeType)
            :  base(exchangeType)
        {
        }

        private DOMExchangeBySymbolTypeConfig SpotSettings
        {
            get
            {
                return spotSettings != null ? spotSettings : (spotSettings = new DOMExchangeBySymbolTypeConfig(ExchangeType, SymbolType.Spot));
            }
        }
        private DOMExchangeBySymbolTypeConfig FuturesSettings
        {
            get
            {
                return futuresSettings != null ? futuresSettings : (futuresSettings = new DOMExchangeBySymbolTypeConfig(ExchangeType, SymbolType.Future));
            }
        }

        /// <summary>
        /// Unlike the per-symbol-type keys, these carry no symbol-type segment, e.g.
        /// "DOMExchangeBySymbolTypeConfig.&lt;exchange&gt;.&lt;key&gt;".
        /// </summary>
        public override string GetPropertyID(params object[] keys)
        {
            return $"{nameof(DOMExchangeBySymbolTypeConfig)}.{ExchangeType}.{keys[0]}";
        }
        public override void LoadFromDB(DbContext context)
        {
            SpotSettings.LoadFromDB(context);
            FuturesSettings.LoadFromDB(context);
            base.LoadFromDB(context);

        }
        public override void SaveToDB(DbContext context)
        {
            SpotSettings.SaveToDB(context);
            FuturesSettings.SaveToDB(context);
            base.SaveToDB(context);
        }
        public override DOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(Symbol symbol)
        {
            return GetSymbolTypeSettings(symbol.Type);
        }
        public override DOMExchangeBySymbolTypeConfig GetSymbolTypeSettings(SymbolType symbolType)
        {
            switch (symbolType)
            {
                case SymbolType.Spot:
                    return SpotSettings;
                // Every symbol type other than Spot, Future included, gets the futures config.
                default:
                    return FuturesSettings;
            }
        }
    }
}
