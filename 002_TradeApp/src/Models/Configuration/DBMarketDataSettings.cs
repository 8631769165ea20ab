/*
 * Holds one stored market data provider entry, keyed by the provider, with its proxy reference,
 * favorite symbols text, enable flag and server type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.Configuration
{
    internal sealed class DBMarketDataSettings
    {
        /// <summary>
        /// By default the strings are empty rather than null and the provider is enabled.
        /// </summary>
        public DBMarketDataSettings()
        { 
            this.FavoriteSymbols = String.Empty;
            this.ProxyID = String.Empty;
            this.IsEnabled = true;
        }

        /// <summary>
        /// Without a server type, the entry uses ServerType.Default.
        /// </summary>
        public DBMarketDataSettings(
            MarketDataProviderType provider,
            string proxyID,
            string favoriteSymbols,
            ProxyType proxyType,
            bool isEnabled) : this(provider, proxyID, favoriteSymbols, proxyType, isEnabled, ServerType.Default)
        {
        }

        public DBMarketDataSettings(
            MarketDataProviderType provider, 
            string proxyID, 
            string favoriteSymbols, 
            ProxyType proxyType, 
            bool isEnabled, 
            ServerType serverType)
        {
            this.FavoriteSymbols = String.Empty;
            this.ProxyID = String.Empty;
            this.IsEnabled = true;
            
            this.Provider = provider;
            // proxyID and favoriteSymbols are stored exactly as passed, so null arguments replace
            // the empty-string defaults set just above.
            this.ProxyID = proxyID;
            this.FavoriteSymbols = favoriteSymbols;
            // A proxy type is kept only when a proxy ID is given. If proxyID is null, empty or
            // whitespace, ProxyType becomes null whatever proxyType was passed.
            this.ProxyType = string.IsNullOrWhiteSpace(proxyID) ? null : proxyType;
            this.IsEnabled = isEnabled;
            this.ServerType = serverType;
        }

        [Key]
        public MarketDataProviderType Provider { get; set; }

        public String ProxyID { get; set; }

        public String FavoriteSymbols { get; set; }

        public ProxyType? ProxyType { get; set; }

        public Boolean IsEnabled { get; set; }

        public ServerType ServerType { get; set; }
    }
}
