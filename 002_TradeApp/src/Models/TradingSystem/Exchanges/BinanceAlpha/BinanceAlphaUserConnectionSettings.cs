/*
 * Stores one user's BinanceAlpha connection settings: identity, display order and colour, connect
 * and favourite flags, credentials, proxy and margin mode, all exposed through
 * IUserConnectionSettings. The Key and NotMapped attributes mark it for database persistence,
 * while Color raises ReactiveUI change notifications for bound views. CreateEmpty builds a
 * ready-to-edit instance from the current state of the exchange storage.
 */
using System;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha
{
    internal sealed class BinanceAlphaUserConnectionSettings : ViewModelBase, IUserConnectionSettings
    {
        private Color _color;

        public BinanceAlphaUserConnectionSettings()
        {
            // These are the defaults every constructor path starts from. The parameterised
            // overloads chain here and then overwrite Title and VisualOrder, so the value 6
            // survives only when this constructor is used alone.
            Title = String.Empty;
            Type = ExchangeType.BinanceAlpha;
            AllowMarginModeChange = true;
            VisualOrder = 6;
        }

        /// <summary>
        /// Shortcut that passes true for both isConnectSpot and isConnectFutures.
        /// </summary>
        public BinanceAlphaUserConnectionSettings(Guid id,
            string title,
            int visualOrder,
            Color color,
            bool autoConnect,
            bool isFavorite,
            ExchangeCredential credential)
            : this(id, title, visualOrder, color, true, true, autoConnect, isFavorite, credential)
        {
        }

        public BinanceAlphaUserConnectionSettings(Guid id,
            string title,
            int visualOrder,
            Color color,
            bool isConnectSpot,
            bool isConnectFutures,
            bool autoConnect,
            bool isFavorite,
            ExchangeCredential credential)
            : this()
        {
            // Type and AllowMarginModeChange keep the values set by the chained parameterless
            // constructor.
            ID = id;
            Title = title;
            VisualOrder = visualOrder;
            Color = color;
            AutoConnect = autoConnect;
            IsFavorite = isFavorite;
            Credential = credential;
        }

        [Key]
        public Guid ID { get; set; }
        public ExchangeType Type { get; set; }
        public string Title { get; set; }
        public UserConnectionType ConnectionType { get; set; }
        public NetworkType Network { get; set; }
        public int VisualOrder { get; set; }
        public Color Color
        {
            get => _color;
            // Only Color raises change notifications; changes to the other properties are not
            // signalled to bindings.
            set => this.RaiseAndSetIfChanged(ref _color, value);
        }
        public bool AutoConnect { get; set; }
        public bool IsFavorite { get; set; }
        public bool IsValidated { get; set; }
        public ExchangeCredential Credential { get; set; }
        
        public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }

        public UserReferralStatus IsReferralUser { get; set; }

        /// <summary>
        /// Always empty and read-only, consistent with CreateEmpty marking the passphrase as not
        /// required.
        /// </summary>
        public string PassPhraseHint { get => String.Empty; }
        
        public string ProxyID { get; set; }
        public MarginMode MarginMode { get; set; }

        /// <summary>
        /// Excluded from the mapped schema; the constructors set it to true.
        /// </summary>
        [NotMapped]
        public bool AllowMarginModeChange { get; set; }
        
        #region CreateEmpty

        public static BinanceAlphaUserConnectionSettings CreateEmpty()
        {
            int nextVisualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();

            var exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha];

            // The first BinanceAlpha connection becomes the favourite, and later ones start as
            // non-favourites.
            bool isFavorite = !exchange.UserConnections.Any();

            var credential = ExchangeCredential.CreateEmpty();
            // Marks the passphrase as not required for this exchange's credential.
            credential.PassPhraseRequired = false;
            
            // New settings get a non-cryptographic GUID, the exchange's default name, the next
            // free visual order, the TealColor preset and auto-connect off.
            BinanceAlphaUserConnectionSettings settings =
                new(GuidUtility.GenerateNotCryptoQualityGuid(),
                 exchange.GetDefaultName(),
                 nextVisualOrder,
                 ColorsUtility.DefaultColors["TealColor"].Color,
                 false,
                 isFavorite,
                 credential);

            return settings;
        }

        #endregion CreateEmpty
    }
}
