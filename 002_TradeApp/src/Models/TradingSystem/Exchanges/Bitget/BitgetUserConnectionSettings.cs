/*
 * Holds one user's saved connection to the Bitget exchange: its identity, display order and color,
 * credential, proxy and margin settings. Only Color raises a change notification through
 * ReactiveUI, so a view bound to it refreshes when it changes; the other properties are plain
 * auto-properties. Instances come from the full constructor, which first runs the parameterless
 * one for defaults, or from CreateEmpty, which fills in the values for a new connection from the
 * exchange storage.
 */
using Avalonia.Media;
using ReactiveUI;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget
{
    internal class BitgetUserConnectionSettings : ViewModelBase, IUserConnectionSettings
    {
        [Key]
        public Guid ID { get; protected set; }
        public ExchangeType Type { get; set; }
        public UserConnectionType ConnectionType { get; set; }
        public NetworkType Network { get; set; }
        public string Title { get; set; }
        public int VisualOrder { get; set; }
        public Color Color
        {
            get => field;
            set => this.RaiseAndSetIfChanged(ref field, value);
        }
        public bool AutoConnect { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsValidated { get; set; }
        public UserReferralStatus IsReferralUser { get; set; }
        public ExchangeCredential Credential { get; set; }
        public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }
        public string? ProxyID { get; set; }
        public MarginMode MarginMode { get; set; }
        public bool AllowMarginModeChange { get; set; }
        /// <summary>
        /// Always returns an empty string, so these settings never supply a passphrase hint.
        /// </summary>
        public string PassPhraseHint { get => string.Empty; }

        public BitgetUserConnectionSettings()
        {
            Title = string.Empty;
            Type = ExchangeType.Bitget;
            AllowMarginModeChange = true;
            VisualOrder = 0;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Type and AllowMarginModeChange keep
        /// their defaults while the arguments overwrite Title and VisualOrder.
        /// </summary>
        public BitgetUserConnectionSettings(Guid id, string title, int visualOrder, Color color, bool autoConnect, bool isFavorite, ExchangeCredential credential, UserConnectionType connectionType = UserConnectionType.ApiKey) : this()
        {
            ID = id;
            Title = title;
            VisualOrder = visualOrder;
            Color = color;
            AutoConnect = autoConnect;
            IsFavorite = isFavorite;
            Credential = credential;
            ConnectionType = connectionType;
        }

        public static BitgetUserConnectionSettings CreateEmpty(ExchangeStorage storage)
        {
            int nextVisualOrder = storage.GetNextVisualOrder();
            IExchange exchange = storage[ExchangeType.Bitget];
            // The new connection is marked as favorite only when the exchange has no connections
            // yet: with zero existing connections this is true, and with one or more it is false.
            bool isFavorite = !exchange.UserConnections.Any();
            ExchangeCredential credential = ExchangeCredential.CreateEmpty();
            // The empty credential is flagged as needing a passphrase before it is handed to the
            // constructor.
            credential.PassPhraseRequired = true;
            return new BitgetUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(),
                exchange.GetDefaultName(), nextVisualOrder,
                ColorsUtility.DefaultColors["TealColor"].Color, false, isFavorite, credential);
        }
    }
}
