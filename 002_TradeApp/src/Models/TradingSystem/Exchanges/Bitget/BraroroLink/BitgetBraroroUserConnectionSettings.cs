/*
 * Covers the settings variant for the BitgetBraroro exchange type, which adds an optional proxy ID
 * and builds new entries from the shared TradingCore exchange storage instead of taking a storage
 * argument.
 */
using Avalonia.Media;
using System;
using System.Linq;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.TradingSystem;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.BraroroLink
{
    internal sealed class BitgetBraroroUserConnectionSettings : BitgetUserConnectionSettings
    {
        /// <summary>
        /// The base parameterless constructor runs first, so these assignments replace its Bitget
        /// type and its visual order of 0.
        /// </summary>
        public BitgetBraroroUserConnectionSettings()
        {
            Type = ExchangeType.BitgetBraroro;
            VisualOrder = 1;
        }

        /// <summary>
        /// ConnectionType is not assigned here and keeps the enum's default value, unlike the base
        /// constructor, whose parameter defaults to ApiKey.
        /// </summary>
        public BitgetBraroroUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential, string? proxyID = default) : this()
        {
            ID = id;
            Title = title;
            // The passed order overrides the value 1 set by the parameterless constructor.
            VisualOrder = visualOrder;
            Color = color;
            AutoConnect = autoConnect;
            IsFavorite = isFavorite;
            Credential = credential;
            ProxyID = proxyID;
        }

        public static BitgetBraroroUserConnectionSettings CreateEmpty()
        {
            int nextVisualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();
            var exchange = TradingCore.ExchangeStorage[ExchangeType.BitgetBraroro];
            bool isFavorite = !exchange.UserConnections.Any();
            ExchangeCredential credential = ExchangeCredential.CreateEmpty();
            credential.PassPhraseRequired = true;
            return new BitgetBraroroUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(),
                exchange.GetDefaultName(),
                nextVisualOrder,
                ColorsUtility.DefaultColors["TealColor"].Color,
                false,
                isFavorite,
                credential);
        }
    }
}
