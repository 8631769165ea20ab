/*
 * Provides the BingX exchange to the trading system. It holds the per-exchange configs, the symbol
 * storage, a market-data provider that is created on first use, and the collection of user
 * connections. The constructor builds the config objects, subscribes to changes in the connection
 * collection and loads the icon. Every connection added to the collection gets its status events
 * wired to recompute the exchange-wide Status, and each Status assignment raises OnStatusChanged.
 * Changing the proxy, the proxy type or the spot/futures flags disconnects all user connections,
 * while persistence goes through SaveToDB/LoadFromDB and their global-settings variants.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.BingX.MarketData;
using TradeApp.TradingSystem.Exchanges.BingX.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Avalonia.Svg.Skia;
using System.Net.Http;
using System.Globalization;
using System.Runtime.Serialization;


namespace TradeApp.TradingSystem.Exchanges.BingX;

sealed internal class BingXExchange<T> : IExchange, IAsyncDisposable
where T : class, IUserConnectionSettings
{
  public event EventHandler<EventArgs>? OnStatusChanged;

  internal readonly static string BingXIconUri = $"avares://{Program.DefaultAppName}/Assets/Icons/SVG/Exchanges/bingx.svg";

  private ExchangeStatus mStatus = ExchangeStatus.Disconnected;
  private BingXMarketDataProvider? mMarketDataProvider;
  private ExchangeProxy? mProxy;
  private ProxyType mProxyType;
  private IExchangeUserConnection? mDefaultExchangeUserConnection;

  public BingXExchange()
  {
    Lifecycle = new BingXLifecycle(this);
    SymbolStorage = new ExchangeSymbolStorage(Type);
    // Subscribing here means every later Add or Remove on UserConnections, including those made by
    // AddUserConnection, updates status wiring and the aggregate Status.
    UserConnections.OnCollectionChanged += BingXExchange_OnUserConnectionsChanged;
    mErrorsConverter = new BingXExceptionConverter();
    GlobalDOMConfig = new DOMExchangeConfig(Type);
    GlobalNotificationConfig = new NotificationExchangeConfig(Type);
    GlobalVolumes = new GlobalVolumes(Type);
    GlobalAutoTakeStop = new GlobalAutoTakeStop(Type);
    GlobalTradingConfig = new TradingExchangeConfig(Type);
    // Keys are matched by exact ordinal comparison, so a symbol differing only in case gets no
    // mapped group name.
    groupSymbolsExceptions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
      { "PLAYSOUTUSDT", "PLAY" },
      { "LONGXIAUSDT", "龙虾" },
      { "BNC/USDT", string.Empty },
      { "NCSKBNC2USDUSDT", "BNC" }
    };
    // Icon is assigned here; the MemberNotNull attribute on Test tells the compiler that Icon is
    // non-null once the constructor returns.
    Test();
  }

  #region IExchange

  public ExchangeType Type => ExchangeType.BingX;
  public ExchangeType RootType => ExchangeType.BingX;
  public string Title => Type.GetDescription();
  public GlobalAutoTakeStop GlobalAutoTakeStop { get; private set; }
  public IExchangeAuthorizer Authorizer => throw new NotSupportedException($"BingX exchange doesn't support {nameof(IExchangeAuthorizer)}");
  public BaseExchangeLifecycle Lifecycle { get; }
  public IExchangeUserConnectionStorage UserConnections { get; } = new ExchangeConnectionStorage();
  /// <summary>
  /// Built lazily with an empty credential on first access, so any caller, DisposeAsync included,
  /// may create the provider just by reading this property.
  /// </summary>
  public IMarketDataRootProvider MarketDataProvider => mMarketDataProvider ??= new BingXMarketDataProvider(MarketDataProviderType.BingX, this, ExchangeCredential.CreateEmpty(), null);
  public ExchangeSymbolStorage SymbolStorage { get; }
  public IExchangeExceptionConverter ErrorsConverter => mErrorsConverter;
  /// <summary>
  /// OnStatusChanged is raised on every assignment, even when the new value equals the old one.
  /// </summary>
  public ExchangeStatus Status { get => mStatus; set { mStatus = value; OnStatusChanged?.Invoke(this, EventArgs.Empty); } }
  [MemberNotNull(nameof(Icon))]
  void Test()
  {
    Icon = new SvgImage
    {
      Source = SvgSource.Load(BingXIconUri)
    };
  }

  public SvgImage? Icon { get; set; }
  /// <summary>
  /// A new instance is built on each access, always using "." as the decimal separator.
  /// </summary>
  public NumberFormatInfo NumberFormatInfo => new NumberFormatInfo() { NumberDecimalSeparator = "." };
  public string? Referer => null;

  [IgnoreDataMember]
  public IExchangeUserConnection? DefaultExchangeUserConnection
  {
    get
    {
      // When no default is stored, the exchange storage is asked to pick one; the field is read
      // again afterwards, so a value assigned through the setter during that call is returned.
      if (mDefaultExchangeUserConnection is null)
        TradingCore.ExchangeStorage.UpdateDefaultConnection(this, mDefaultExchangeUserConnection);

      return mDefaultExchangeUserConnection;
    }
    set => mDefaultExchangeUserConnection = value;
  }

  public bool IsBraroro { get; } = false;

  public BaseDOMExchangeConfig GlobalDOMConfig { get; private set; }
  public NotificationExchangeConfig GlobalNotificationConfig { get; private set; }
  public TradingExchangeConfig GlobalTradingConfig { get; private set; }
  public GlobalVolumes GlobalVolumes { get; private set; }

  public bool IsDisabled { get; set; } = false;
  public string BaseKnowledgeBaseURL { get; set; } = string.Empty;
  public string RegistrationURL => string.Empty;
  public List<RelatedSymbolsException> RelatedSymbolsExceptions { get; } = [];

  public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;

  public ExchangeProxy? Proxy
  {
    get => mProxy;
    set
    {
      // If the current proxy is null, the comparison yields false, so any assignment, including
      // null, goes on to disconnect.
      if (mProxy?.Equals(value) ?? false) return;
      mProxy = value;

      // While the program is still initialising, only the field is stored; connections and market
      // data are left alone.
      if (ProgramCore.IsInitiallizing == false)
      {
        // DisconnectAsync and ReconnectMarketDataAsync are started without awaiting, so the setter
        // returns before they finish.
        foreach (var conn in UserConnections)
          conn.DisconnectAsync().ConfigureAwait(false);

        ReconnectMarketDataAsync().ConfigureAwait(false);
      }
    }
  }

  public ProxyType ProxyType
  {
    get => mProxyType;
    set
    {
      if (mProxyType.Equals(value)) return;

      // Unlike Proxy, this setter disconnects before storing the new value and does not restart
      // market data.
      foreach (var conn in UserConnections)
        conn.DisconnectAsync().ConfigureAwait(false);

      mProxyType = value;
    }
  }

  public ServerType ServerType { get; set; }

  public bool IsConnectSpot { get => mConnectSpot; set
    {
      // Assigning the same value does nothing; a real change first starts a non-awaited disconnect
      // of every user connection.
      if (mConnectSpot.Equals(value)) return;

      foreach (var conn in UserConnections)
        conn.DisconnectAsync().ConfigureAwait(false);

      mConnectSpot = value;
    }
  }

  public bool IsConnectFutures { get => mConnectFutures; set
    {
      if (mConnectFutures.Equals(value)) return;

      foreach (var conn in UserConnections)
        conn.DisconnectAsync().ConfigureAwait(false);

      mConnectFutures = value;
    }
  }

  public bool CanSeparateSFConnection { get; } = false;
  public bool IsSupportLeverages{ get; } = false;
  public bool IsSupportDepthUpdate { get; } = false;
  public bool IsSupportScaleSync { get; } = false;
  public bool IsSupportTrading { get; }
  public int DefaultDepthType => 0x0;
  public Dictionary<string, string> GroupSymbolsExceptions => groupSymbolsExceptions;

  public bool IsSupportedConnectionTypes => false;

  public List<UserConnectionType>? SupportedConnectionTypes => null;

  public bool IsOnlyForReferral => false;
  public HashSet<NetworkType> AvailableNetworks => [];

  #endregion

  public IExchangeUserConnection CreateUserConnection() => BingXUserConnection.CreateEmpty();

  /// <summary>
  /// The connection is registered both in this exchange's collection, which wires its status events
  /// through the collection handler, and in the app-wide connection storage.
  /// </summary>
  public IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
  {
    var connection = new BingXUserConnection(settings, handler);
    UserConnections.Add(connection);
    TradingCore.ExchangeUserConnectionStorage.Add(connection);
    return connection;
  }

  #region Lifecycle

  public async ValueTask DisposeAsync()
  {
    // Unsubscribing first stops the exchange from reacting to collection changes while its parts
    // are being disposed.
    UserConnections.OnCollectionChanged -= BingXExchange_OnUserConnectionsChanged;

    Lifecycle.Dispose();
    SymbolStorage.Dispose();
    await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
    await UserConnections.DisposeAsync().ConfigureAwait(false);
  }

  #endregion

  public string GetDefaultName() => UserConnections.GetDefaultName(Type.GetDescription());
  public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
  {
  }

  public void SaveGlobalSettings(AppConfigDBContext dbContext)
  {
    GlobalVolumes.SaveToDB(dbContext);
    GlobalNotificationConfig.SaveToDB(dbContext);
    GlobalTradingConfig.SaveToDB(dbContext);
  }

  public void LoadGlobalSettings(AppConfigDBContext dbContext)
  {
    GlobalVolumes.LoadFromDB(dbContext);
    GlobalNotificationConfig.LoadFromDB(dbContext);

    // GlobalTradingConfig is read from its own storage only when OldLoadFromDB returns false.
    if (!GlobalAutoTakeStop.OldLoadFromDB(dbContext, GlobalTradingConfig))
      GlobalTradingConfig.LoadFromDB(dbContext);
  }

  public void SaveToDB(ExchangeDBContext dbContext)
  {
    ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, Type);

    // Each flag is saved as a "True"/"False" string keyed by GetDBConstant, for example
    // "BingXExchange.IsConnectSpot".
    dbContext.AddRange(
        new DBSettingItem(GetDBConstant(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
        new DBSettingItem(GetDBConstant(nameof(IsConnectFutures)), IsConnectFutures.ToString()));

    GlobalDOMConfig.SaveToDB(dbContext);
    MarketDataProvider.SaveToDB(dbContext);
    ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, Type);
  }

  public void LoadFromDB(ExchangeDBContext dbContext)
  {
    ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, Type);

    // A flag is true when its row is missing, when its data does not parse as a bool, or when it
    // parses as true; so "False" gives false, while a missing row or "abc" gives true. Assigning
    // through the setter disconnects connections if the value changes.
    IsConnectSpot = dbContext.Find<DBSettingItem>(GetDBConstant(nameof(IsConnectSpot))) is not { Data: var loadedVal } || !bool.TryParse(loadedVal, out var isConnectSpot) || isConnectSpot;
    IsConnectFutures = dbContext.Find<DBSettingItem>(GetDBConstant(nameof(IsConnectFutures))) is not { Data: var loadedVal2 } || !bool.TryParse(loadedVal2, out var isConnectFutures) || isConnectFutures;

    MarketDataProvider.LoadFromDB(dbContext);
    GlobalDOMConfig.LoadFromDB(dbContext);

    ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, Type);
  }

  #region MarketData

  /// <summary>
  /// Returns true without connecting when the provider is disabled or its status is anything other
  /// than Disconnected; the credential is replaced only in the Disconnected case, and the result is
  /// what ConnectAsync reports.
  /// </summary>
  public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
  {
    var result = true;
    if (MarketDataProvider.IsEnabled)
    {
      // The in-progress delay is awaited before ShortStatus is read, so the switch sees the status
      // after that wait.
      await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);
      switch (MarketDataProvider.ShortStatus)
      {
        case ExchangeStatus.Disconnected:
          MarketDataProvider.Credential = credential;
          result &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
          break;
      }
    }
    return result;
  }
  public async Task DisconnectMarketDataAsync() => await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);

  public async Task ReconnectMarketDataAsync()
  {
    await DisconnectMarketDataAsync().ConfigureAwait(false);

    // The restricted-location flag is cleared before reconnecting, and a null credential is
    // passed, which ConnectMarketDataAsync stores only if the provider is Disconnected.
    MarketDataProvider.IsDisabledByRestrictedLocation = false;
    await ConnectMarketDataAsync(null!).ConfigureAwait(false);
  }

  #endregion

  #region Validation

  public bool IsValidAPIKeyByLength(string apiKey)
  {
    // Only an exact length of 90 passes; a key of 89 or 91 characters is rejected without checking
    // its content.
    return apiKey.Length == 90;
  }

  #endregion

  #region ChartSupport

  public TimeframeMultipliers GetChartTimeframeMultipliers() => TradingViewSymbol.GetDefaultMultipliers();
  public KlineIntervalType[] GetSupportedTimeframe(SymbolType type) => TradingViewSymbol.GetDefaultTimeframes();

  #endregion

  #region IWalletAuthService

  public IWalletAuthService? GetWalletAuthService(NetworkType network)
  {
    switch (network)
    {
      default:
        return null;
    }
  }

  #endregion

  public string GetDexQuotesAsset(Symbol symbol) => symbol.QuoteAsset;

  /// <summary>
  /// Every depth type is accepted.
  /// </summary>
  public bool DepthValidation(int depthType)
  {
    return true;
  }

  #region Privates

  /// <summary>
  /// Only the first argument is used, so at least one must be passed; for example,
  /// nameof(IsConnectFutures) gives "BingXExchange.IsConnectFutures".
  /// </summary>
  private string GetDBConstant(params object[] properties)
  {
    return $"BingXExchange.{properties[0]}";
  }

  private void BingXExchange_OnUserConnectionsChanged(object? sender, UserConnectionsUpdatedEventArgs e)
  {
    switch (e.ChangingType)
    {
      case CollectionChangesType.Added:
        e.Sender.OnStatusChanged += ExchangeUserConnection_OnStatusChanged;
        break;

      case CollectionChangesType.Removed:
        e.Sender.OnStatusChanged -= ExchangeUserConnection_OnStatusChanged;

        // A removed connection that was the default is cleared, so the next read of
        // DefaultExchangeUserConnection asks the storage for a new one.
        if (e.Sender == DefaultExchangeUserConnection)
          DefaultExchangeUserConnection = null;

        break;
    }

    // Status is recomputed after every collection change, whatever the change type.
    Status = UserConnections.GetStatus();
  }

  private void ExchangeUserConnection_OnStatusChanged(object? sender, StatusChangedEventArgs e)
  {
    // Any status change of a single connection refreshes the exchange-wide status, which in turn
    // raises OnStatusChanged.
    Status = UserConnections.GetStatus();
  }

  #endregion

  //declare
  private bool mConnectSpot, mConnectFutures;
  private readonly IExchangeExceptionConverter mErrorsConverter;
  private readonly Dictionary<string, string> groupSymbolsExceptions=[];
}
