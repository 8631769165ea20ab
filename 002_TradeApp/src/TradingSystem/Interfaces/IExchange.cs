using Avalonia.Svg.Skia;
using System.Globalization;
using System.Net.Http;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Интерфейс провайдера данных
/// </summary>
internal interface IExchange : IAsyncDisposable
{
    event EventHandler<EventArgs> OnStatusChanged;
    string Title { get; }
    public string BaseKnowledgeBaseURL { get; set; }
    public string RegistrationURL { get; }
    /// <summary>
    /// Type and RootType are separate, so several exchanges can share one root.
    /// </summary>
    ExchangeType Type { get; }
    ExchangeType RootType { get; }
    bool IsBraroro { get; }
    string Referer { get; }
    ExchangeStatus Status { get; }

    IExchangeAuthorizer Authorizer { get; }
    BaseExchangeLifecycle Lifecycle { get; }
    IExchangeUserConnectionStorage UserConnections { get; }
    IMarketDataRootProvider MarketDataProvider { get; }
    ExchangeSymbolStorage SymbolStorage { get; }
    IExchangeExceptionConverter ErrorsConverter { get; }
    SvgImage Icon { get; }
    NumberFormatInfo NumberFormatInfo { get; }
    /// <summary>
    /// May be null until a user connection is chosen.
    /// </summary>
    IExchangeUserConnection? DefaultExchangeUserConnection { get; set; }


    // ---- Global exchange settings ----------------
    BaseDOMExchangeConfig GlobalDOMConfig { get; }
    NotificationExchangeConfig GlobalNotificationConfig { get; }
    TradingExchangeConfig GlobalTradingConfig { get; }
    GlobalVolumes GlobalVolumes { get; }

    /// <summary>
    /// Kept only so older callers build; AutoSLTP settings belong to GlobalTradingConfig.
    /// </summary>
    [Obsolete("Please use GlobalTradingConfig for AutoSLTP settings")]
    GlobalAutoTakeStop GlobalAutoTakeStop { get; }

    bool IsDisabled { get; set; }

    List<RelatedSymbolsException> RelatedSymbolsExceptions { get; }

    /// <summary>
    /// Maps one symbol name to another for grouping.
    /// </summary>
    Dictionary<string, string> GroupSymbolsExceptions { get; }

    /// <summary>
    /// Null when there is no hedge-mode notice.
    /// </summary>
    AppNotification? HedgeModeNotification { get; }
    // ---- Global exchange settings ----------------

    ExchangeProxy? Proxy { get; set; }
    ProxyType ProxyType { get; set; }
    ServerType ServerType { get; set; }

    /// <summary>
    /// Поддерживает ли данные по споту.
    /// </summary>
    bool IsConnectSpot { get; set; }

    /// <summary>
    /// Поддерживает ли данные по фьючам
    /// </summary>
    bool IsConnectFutures { get; set; }

    /// <summary>
    /// Биржа поддерживает возможность разделения на споровое и фьючесное подключение.
    /// Приложение поддерживает разделение только на спотовое и фьючерсное подключение.
    /// </summary>
    bool CanSeparateSFConnection { get; }

    /// <summary>
    /// Может устанавливать свой уровень плеча (не полное!).
    /// </summary>
    bool IsSupportLeverages { get; }

    /// <summary>
    /// может обновить схлопывание.
    /// </summary>
    bool IsSupportDepthUpdate { get; }

    /// <summary>
    /// Может ли синхронизировать символы по всем 5-ти параметрам (шкала/схлопывание).
    /// </summary>
    bool IsSupportScaleSync { get; }

    /// <summary>
    /// Есть ли поля для ордеров.
    /// </summary>
    bool IsSupportTrading { get; }

    /// <summary>
    /// The value must pass DepthValidation.
    /// </summary>
    int DefaultDepthType { get; }

    /// <summary>
    /// When false, SupportedConnectionTypes is not used for a choice.
    /// </summary>
    bool IsSupportedConnectionTypes { get; }

    List<UserConnectionType> SupportedConnectionTypes { get; }

    // Exchange is only for referral
    bool IsOnlyForReferral { get; }

    /// <summary>
    /// Only networks in this set are passed to GetWalletAuthService.
    /// </summary>
    HashSet<NetworkType> AvailableNetworks { get; }

    /// <summary>
    /// Creates a connection without adding it; AddUserConnection builds one from settings and adds
    /// it.
    /// </summary>
    IExchangeUserConnection CreateUserConnection();

    /// <param name="settings">Config setting the user.connection</param>
    IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null);

    string GetDefaultName();
    /// <summary>
    /// Connections, global settings and exchange data use separate contexts: ExchangeDBContext and
    /// AppConfigDBContext.
    /// </summary>
    void SaveUserConnectionsToDB(ExchangeDBContext dbContext);
    void SaveGlobalSettings(AppConfigDBContext dbContext);
    void LoadGlobalSettings(AppConfigDBContext dbContext);
    void SaveToDB(ExchangeDBContext dbContext);
    void LoadFromDB(ExchangeDBContext dbContext);

    /// <summary>
    /// Подключиться к рыночным данным (DOM, цены, символы).
    /// </summary>
    /// <returns>true - если подключение выполнено</returns>
    Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null);

    /// <summary>
    /// Отключиться от рыночных данных (DOM, цены, символы).
    /// </summary>
    Task DisconnectMarketDataAsync();

    /// <summary>
    /// Переподключиться к рыночным данным (DOM, цены, символы).
    /// </summary>
    Task ReconnectMarketDataAsync();

    /// <summary>
    ///  Ключ/Secret length validation
    /// </summary>
    bool IsValidAPIKeyByLength(string apiKey);

    /// <summary>
    /// Возможности графика по таймфреймам.
    /// </summary>
    TimeframeMultipliers GetChartTimeframeMultipliers();
    /// <summary>
    /// Timeframes differ by symbol type, for example spot and futures.
    /// </summary>
    KlineIntervalType[] GetSupportedTimeframe(SymbolType type);

    /// <summary>
    /// Сервис аутентификации кошелька для указанной сети.
    /// Returns null, если аутентификация не поддерживается.
    /// </summary>
    /// <param name="network">Сеть из AvailableNetworks.</param>
    IWalletAuthService? GetWalletAuthService(NetworkType network);

    /// <summary>
    /// Asset, в котором возвращаются котировки для DEX-символа, или null для не-DEX символов.
    /// </summary>
    string? GetDexQuotesAsset(Symbol symbol);

    /// <summary>
    /// Returns whether the depth type is valid for this exchange.
    /// </summary>
    bool DepthValidation(int depthType);
}
