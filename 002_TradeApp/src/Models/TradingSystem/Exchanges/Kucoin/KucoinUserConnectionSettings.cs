using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin
{
    /// <summary>
    /// Represents the user connection settings for the Kucoin exchange.
    /// </summary>
    /// <remarks>
    /// This class contains all configuration options required to establish a connection 
    /// with Kucoin, including network environment (mainnet/testnet), 
    /// authentication mode (API key or WebOAuth), 
    /// and additional flags such as auto-connect and favorites.
    /// </remarks>
    internal sealed class KucoinUserConnectionSettings : ViewModelBase, IUserConnectionSettings
    {
        #region PROPS

        /// <inheritdoc/>
        [Key]
        public Guid ID { get; set; }

        /// <inheritdoc/>
        public ExchangeType Type { get; set; }

        /// <inheritdoc/>
        public UserConnectionType ConnectionType { get; set; }

        /// <inheritdoc/>
        public NetworkType Network { get; set; }
        
        /// <inheritdoc/>
        public string Title { get; set; } = string.Empty;

        /// <inheritdoc/>
        public int VisualOrder { get; set; }

        /// <inheritdoc/>
        public Color Color { get => color; set => this.RaiseAndSetIfChanged(ref color, value); }
        private Color color;

        /// <inheritdoc/>
        public bool AutoConnect { get; set; }

        /// <inheritdoc/>
        public bool IsFavorite { get; set; }

        /// <inheritdoc/>
        public bool IsValidated { get; set; }

        /// <inheritdoc/>
        public UserReferralStatus IsReferralUser { get; set; }

        /// <inheritdoc/>
        public ExchangeCredential Credential { get; set; }

        /// <inheritdoc/>
        public KeyBelongsToAuthUserEnum IsKeyBelongsToAuthUser { get; set; }

        /// <inheritdoc/>
        public string? ProxyID { get; set; }

        /// <inheritdoc/>
        public MarginMode MarginMode { get => marginMode; set => this.RaiseAndSetIfChanged(ref marginMode, value); }
        /// <summary>
        /// Backing field for the notifying MarginMode property; set it through the property so
        /// bound views update.
        /// </summary>
        private MarginMode marginMode;

        /// <inheritdoc/>
        [NotMapped]
        public bool AllowMarginModeChange { get; set; }

        /// <summary>
        /// Placeholder string for Kucoin API Passphrase.
        /// </summary>
        public string PassPhraseHint { get => TradeApp.Core.ProgramCore.Localizer["KucoinPassPhraseHint"]; }

        #endregion

        #region CTOR

        /// <summary>
        /// Initializes an empty Kucoin user connection settings.
        /// </summary>
        public KucoinUserConnectionSettings()
        {
            // Defaults shared by every constructor: the exchange type is fixed to Kucoin and the
            // margin mode can be changed unless a caller turns it off; VisualOrder 6 is
            // overwritten by the full constructor.
            Title = string.Empty;
            Type = ExchangeType.Kucoin;
            AllowMarginModeChange = true;
            VisualOrder = 6;
        }

        /// <summary>
        /// Initializes a Kucoin user connection with full connectivity (spot + futures) using the specified credential.
        /// </summary>
        /// <param name="id">Unique identifier for the connection.</param>
        /// <param name="title">Display name for the connection.</param>
        /// <param name="visualOrder">Order index for displaying the connection in lists.</param>
        /// <param name="color">Label color associated with this connection.</param>
        /// <param name="autoConnect">Indicates whether the connection should be established automatically.</param>
        /// <param name="isFavorite">Marks this connection as a favorite.</param>
        /// <param name="credential">API credential used for spot and futures operations.</param>
        public KucoinUserConnectionSettings(Guid id, string title, int visualOrder, Color color,
            bool autoConnect, bool isFavorite, ExchangeCredential credential) : this(
            id, title, visualOrder, color, true, true, autoConnect, isFavorite, credential, UserConnectionType.ApiKey) { }

        /// <summary>
        /// Initializes a Kucoin user connection with custom spot/futures support and optional OAuth mode.
        /// </summary>
        /// <param name="id">Unique identifier for the connection.</param>
        /// <param name="title">Display name for the connection.</param>
        /// <param name="visualOrder">Order index for displaying the connection in lists.</param>
        /// <param name="color">Label color associated with this connection.</param>
        /// <param name="isConnectSpot">Enables spot market connectivity.</param>
        /// <param name="isConnectFutures">Enables futures market connectivity.</param>
        /// <param name="autoConnect">Indicates whether the connection should be established automatically.</param>
        /// <param name="isFavorite">Marks this connection as a favorite.</param>
        /// <param name="credential">API credential used for authentication.</param>
        /// <param name="connectionType">Defines whether the connection uses API keys or WebOAuth.</param>
        public KucoinUserConnectionSettings(Guid id, string title, int visualOrder, Color color,
            bool isConnectSpot, bool isConnectFutures, bool autoConnect, bool isFavorite, ExchangeCredential credential,
            UserConnectionType connectionType = UserConnectionType.ApiKey) : this()
        {
            ID = id;
            Title = title;
            VisualOrder = visualOrder;
            // Goes through the property setter, so a change notification is raised during
            // construction as well.
            Color = color;
            AutoConnect = autoConnect;
            IsFavorite = isFavorite;
            Credential = credential;
            ConnectionType = connectionType;
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Creates an empty Kucoin connection configuration with default credential and initial visual order.
        /// </summary>
        /// <returns>A new <see cref="KucoinUserConnectionSettings"/> instance with default values.</returns>
        public static KucoinUserConnectionSettings CreateEmpty()
        {
            // The next visual order is taken before the instance lookup; the new profile is placed
            // after all existing profiles in the list.
            int visualOrder = TradingCore.ExchangeStorage.GetNextVisualOrder();
            var exIstANCE = TradingCore.ExchangeStorage[ExchangeType.Kucoin];

            // Only the first Kucoin profile is created as a favourite; later ones start with
            // IsFavorite false.
            bool isPrimary = !exIstANCE.UserConnections.Any();

            var cred = ExchangeCredential.CreateEmpty();
            // Kucoin credentials need a passphrase besides key and secret, so the empty credential
            // is flagged to require one.
            cred.PassPhraseRequired = true;

            // AutoConnect is always false for a new empty profile, so it never connects until the
            // user turns that on.
            return new KucoinUserConnectionSettings(GuidUtility.GenerateNotCryptoQualityGuid(),
                exIstANCE.GetDefaultName(), visualOrder, ColorsUtility.DefaultColors["TealColor"].Color,
                false, isPrimary, cred);
        }

        #endregion
    } // end of class
} // end of namespace
