/*
 * Implements the Binance exchange: it owns the user connections, symbol storage, a lazily created
 * market data provider and the per-exchange global settings. Status is recomputed from all user
 * connections whenever one is added, removed or changes status, and each change raises
 * OnStatusChanged. Changing the proxy, proxy type or spot/futures toggles disconnects every user
 * connection. Persistence is split across an exchange context (toggles, DOM, market data,
 * connections) and an app-config context (volumes, notifications, trading). LoadFromDB restores
 * market data and DOM settings before re-adding stored connections.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Serialization;
using Avalonia.Controls;
using Avalonia.Svg.Skia;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Exchanges.Binance.MarketData;
using TradeApp.TradingSystem.Exchanges.Binance.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Windows.Chart;
using TradeApp.Windows.Chart.Settings;
using Braroro.Enums;
using Braroro.Utils;

using TradeApp.TradingSystem.Extensions;

namespace TradeApp.TradingSystem.Exchanges.Binance;

/// <summary>
/// Base class for all Binance exchange variants
/// </summary>
/// <typeparam name="T">Class implementing <see cref="IUserConnectionSettings"/></typeparam>
internal class BinanceExchange<T> : IExchange, IAsyncDisposable, IBusSender
  where T : class, IUserConnectionSettings
{
  internal const int ServerSyncTimeOffestMs = 15000;
  /// <summary>
  /// Built from the application name and loaded as the exchange icon by ImagesInitialization.
  /// </summary>
  internal static readonly string BinanceIconUri = "avares://" + Program.DefaultAppName + "/Assets/Icons/SVG/Exchanges/binance.svg";

  /// <summary>
  /// Created on the first read of Authorizer and reused after that.
  /// </summary>
  private IExchangeAuthorizer? _authorizer;
  /// <summary>
  /// Created on the first read of MarketDataProvider and reused after that.
  /// </summary>
  private BinanceMarketDataProvider? _marketDataProvider;
  private ExchangeStatus _status = ExchangeStatus.Disconnected;
  private IExchangeUserConnection? _defaultExchangeUserConnection;
  private ExchangeProxy? _proxy;
  private ProxyType _proxyType = default;
  /// <summary>
  /// Changing either toggle disconnects every user connection; both are persisted by SaveToDB.
  /// </summary>
  private bool _isConnectSpot, _isConnectFutures;

  private readonly BaseExchangeLifecycle _lifecycle;
  private readonly IExchangeUserConnectionStorage _userConnections;
  private readonly ExchangeSymbolStorage _symbolStorage;
  private readonly IExchangeExceptionConverter _errorsConverter;
  private SvgImage? _icon;
  /// <summary>
  /// _isBraroro is not set in the constructor, so it stays false; the other two are set to true
  /// there.
  /// </summary>
  private readonly bool _isBraroro, _canSeparateSFConnection, _isSupportLeverages;
  private BaseDOMExchangeConfig _globalDOMConfig;
  private NotificationExchangeConfig _globalNotificationConfig;
  private TradingExchangeConfig _globalTradingConfig;
  private GlobalVolumes _globalVolumes;
  private GlobalAutoTakeStop _globalAutoTakeStop;
  private string _knowledgeBaseURL = string.Empty;
  private bool _isDisabled;
  private readonly List<RelatedSymbolsException> _relatedSymbolsExceptions;
  /// <summary>
  /// Maps symbol names to a group name, with both the concatenated and slash-separated spellings
  /// listed where needed.
  /// </summary>
  private readonly Dictionary<string, string> _groupSymbolsExceptions;
  private ServerType _serverType;

  public BinanceExchange()
  {
    // Constructor

    _lifecycle = new BinanceLifecycle(this);
    // Type is virtual, so a subclass that overrides it already gets its own type here, because the
    // override runs before the subclass constructor body.
    _symbolStorage = new ExchangeSymbolStorage(this.Type);
    _userConnections = new ExchangeConnectionStorage();
    // Subscribing here lets every added connection get its status handler attached, including
    // those loaded from the database.
    _userConnections.OnCollectionChanged += UserConnectionsCollectionChanged;

    _canSeparateSFConnection = true;
    _isSupportLeverages = true;

    _errorsConverter = new BinanceExceptionConverter();

    _globalDOMConfig = new DOMExchangeConfig(this.Type);
    _globalVolumes = new GlobalVolumes(this.Type);
    _globalNotificationConfig = new NotificationExchangeConfig(this.Type);
    _globalAutoTakeStop = new GlobalAutoTakeStop(this.Type);
    _globalTradingConfig = new TradingExchangeConfig(this.Type);
    // Virtual call; MemberNotNull tells the compiler that Icon is set once it returns.
    ImagesInitialization();

    _relatedSymbolsExceptions =
    [
      new("DODOUSDT", "DODOXUSDT"),
      new("CUSDT", "CUSDT"),
      new("C98USDT", "C98USDT"),
    ];
    // Ordinal comparison makes lookups exact and case-sensitive, with no culture rules applied.
    _groupSymbolsExceptions = new(StringComparer.Ordinal)
    {
      { "1000000BOBUSDT", "1000000BOB" },
      { "0GUSDT", "0G" }, { "0G/USDT", "0G" },
      { "LUNA2USDT", "LUNA" },
      { "DODOXUSDT", "DODO" },
      { "币安人生USDT", "币安人生" }, { "币安人生/USDT", "币安人生" },
    };
  }

  public event EventHandler<EventArgs>? OnStatusChanged;

  public virtual ExchangeType Type => ExchangeType.Binance;
  public ExchangeType RootType { get; } = ExchangeType.Binance;
  public string Title => this.Type.GetDisplayName();
  /// <summary>
  /// Always built with ExchangeType.Binance rather than Type; a variant needing another type
  /// overrides this property.
  /// </summary>
  public virtual IExchangeAuthorizer Authorizer => _authorizer ??= new BinanceAuthorizer(ExchangeType.Binance);
  public BaseExchangeLifecycle Lifecycle => _lifecycle;
  public IExchangeUserConnectionStorage UserConnections => _userConnections;
  /// <summary>
  /// Any first access creates the provider, including calls from DisposeAsync, SaveToDB and
  /// LoadFromDB.
  /// </summary>
  public virtual IMarketDataRootProvider MarketDataProvider => _marketDataProvider ??= new BinanceMarketDataProvider(MarketDataProviderType.Binance, this);
  public ExchangeSymbolStorage SymbolStorage => _symbolStorage;
  public IExchangeExceptionConverter ErrorsConverter => _errorsConverter;
  public ExchangeStatus Status
  {
    get => _status;
    set
    {
      _status = value;

      // Raised on every assignment, even when the value is unchanged.
      OnStatusChanged?.Invoke(this, EventArgs.Empty);
    }
  }
  public SvgImage? Icon
  {
    get => _icon;
    protected set => _icon = value;
  }
  /// <summary>
  /// A new instance on each read, with '.' as the decimal separator whatever the current culture.
  /// </summary>
  public NumberFormatInfo NumberFormatInfo => new() { NumberDecimalSeparator = "." };
  public string? Referer => null;
  [IgnoreDataMember]
  public IExchangeUserConnection? DefaultExchangeUserConnection
  {
    get
    {
      // If DefaultExchangeUserConnection == null, then find a new one
      if (_defaultExchangeUserConnection == null)
      {
        // Asks the shared exchange storage to pick a default; the result is read from the field
        // after the call, so it is null unless that field was assigned meanwhile.
        TradingCore.ExchangeStorage.UpdateDefaultConnection(this, _defaultExchangeUserConnection);
      }

      return _defaultExchangeUserConnection;
    }
    set => _defaultExchangeUserConnection = value;
  }
  public virtual bool IsBraroro => _isBraroro;
  public BaseDOMExchangeConfig GlobalDOMConfig { get => _globalDOMConfig; private set => _globalDOMConfig = value; }
  public NotificationExchangeConfig GlobalNotificationConfig { get => _globalNotificationConfig; private set => _globalNotificationConfig = value; }
  public TradingExchangeConfig GlobalTradingConfig { get => _globalTradingConfig; private set => _globalTradingConfig = value; }
  public GlobalVolumes GlobalVolumes { get => _globalVolumes; private set => _globalVolumes = value; }
  public GlobalAutoTakeStop GlobalAutoTakeStop { get => _globalAutoTakeStop; private set => _globalAutoTakeStop = value; }
  public string BaseKnowledgeBaseURL { get => _knowledgeBaseURL; set => _knowledgeBaseURL = value; }
  public virtual string RegistrationURL => "https://accounts.binance.com/register?ref=YOUR_REFERRAL_CODE";
  public bool IsDisabled { get => _isDisabled; set => _isDisabled = value; }
  public List<RelatedSymbolsException> RelatedSymbolsExceptions => _relatedSymbolsExceptions;
  public Dictionary<string, string> GroupSymbolsExceptions => _groupSymbolsExceptions;
  public AppNotification? HedgeModeNotification => AppNotification.ExchangeHedgeModeEnabled;
  public ExchangeProxy? Proxy
  {
    get => _proxy;
    set
    {
      // The change is skipped when the new proxy equals the current one, null over null included.
      if (Equals(_proxy, value))
      {
        return;
      }

      _proxy = value;

      // While the program is still initializing, only the value is stored; afterwards, connections
      // are dropped and market data reconnects through the new proxy.
      if (!ProgramCore.IsInitiallizing)
      {
        // Offline for reconnect
        foreach (var connection in UserConnections)
        {
          // The returned tasks are not awaited, so the setter returns before the disconnects
          // finish.
          connection.DisconnectAsync().ConfigureAwait(false);
        }

        // Reconnect MD
        ReconnectMarketDataAsync().ConfigureAwait(false);
      }
    }
  }
  public ProxyType ProxyType
  {
    get => _proxyType;
    set
    {
      // Unlike Proxy, this disconnects even during initialization and does not reconnect market
      // data.
      if (_proxyType.Equals(value))
      {
        return;
      }

      // Offline for reconnect
      foreach (var connection in UserConnections)
      {
        connection.DisconnectAsync().ConfigureAwait(false);
      }

      _proxyType = value;
    }
  }
  public ServerType ServerType
  {
    get => _serverType;
    set
    {
      _serverType = value;
    }
  }
  /// <inheritdoc/>
  public bool IsConnectSpot
  {
    get => _isConnectSpot;
    set
    {
      if (_isConnectSpot.Equals(value))
      {
        return;
      }

      foreach (var connection in UserConnections)
      {
        connection.DisconnectAsync().ConfigureAwait(false);
      }

      // The new value is stored after the disconnects have been started, not after they complete.
      _isConnectSpot = value;
    }
  }
  /// <inheritdoc/>
  public bool IsConnectFutures
  {
    get => _isConnectFutures;
    set
    {
      if (_isConnectFutures.Equals(value))
      {
        return;
      }

      foreach (var connection in UserConnections)
      {
        connection.DisconnectAsync().ConfigureAwait(false);
      }

      _isConnectFutures = value;
    }
  }
  /// <inheritdoc/>
  public bool CanSeparateSFConnection => _canSeparateSFConnection;
  /// <inheritdoc/>
  public bool IsSupportLeverages => _isSupportLeverages;
  /// <inheritdoc/>
  public bool IsSupportDepthUpdate => true;
  /// <inheritdoc/>
  public bool IsSupportScaleSync => false;
  /// <inheritdoc/>
  public bool IsSupportTrading => true;
  /// <inheritdoc/>
  public int DefaultDepthType => 0;
  /// <inheritdoc/>
  public bool IsSupportedConnectionTypes => false;
  /// <inheritdoc/>
  public List<UserConnectionType>? SupportedConnectionTypes => null;
  public bool IsOnlyForReferral => false;
  /// <summary>
  /// Returns a new empty set on each read.
  /// </summary>
  public HashSet<NetworkType> AvailableNetworks => [];

  public virtual IExchangeUserConnection CreateUserConnection()
  {
    return BinanceUserConnection.CreateEmpty();
  }

  public virtual IExchangeUserConnection AddUserConnection(IUserConnectionSettings settings, HttpMessageHandler? handler = null)
  {
    // The connection is registered both here and in the app-wide connection storage; the local Add
    // fires OnCollectionChanged, which hooks its status events.
    BinanceUserConnection connection = new(settings, handler);

    UserConnections.Add(connection);
    TradingCore.ExchangeUserConnectionStorage.Add(connection);

    return connection;
  }

  public async ValueTask DisposeAsync()
  {
    // Unsubscribe
    UserConnections.OnCollectionChanged -= UserConnectionsCollectionChanged;

    // Останавливаем Lifecycle и хранилище символов до освобождения провайдера и подключений
    _lifecycle.Dispose();
    _symbolStorage.Dispose();
    await MarketDataProvider.DisposeAsync().ConfigureAwait(false);
    // Connections are disposed last, after the provider they may depend on has been released.
    await _userConnections.DisposeAsync().ConfigureAwait(false);
  }
  public virtual string GetDefaultName()
  {
    return UserConnections.GetDefaultName(this.Type.GetDisplayName());
  }
  public void SaveUserConnectionsToDB(ExchangeDBContext dbContext)
  {
    SaveUserConnectionsToConfig(dbContext);
  }
  public void SaveGlobalSettings(AppConfigDBContext dbContext)
  {
    // Auto take/stop settings are not written here; they are read back through the trading config
    // on load.
    _globalVolumes.SaveToDB(dbContext);
    _globalNotificationConfig.SaveToDB(dbContext);
    _globalTradingConfig.SaveToDB(dbContext);
  }
  public void LoadGlobalSettings(AppConfigDBContext dbContext)
  {
    _globalVolumes.LoadFromDB(dbContext);
    _globalNotificationConfig.LoadFromDB(dbContext);

    // OldLoadFromDB returns true when an older-format entry was found and used to fill the trading
    // config; only otherwise is the trading config loaded normally.
    if (!_globalAutoTakeStop.OldLoadFromDB(dbContext, _globalTradingConfig)) // if old config not exist
    {
      _globalTradingConfig.LoadFromDB(dbContext);
    }
  }

  public void SaveToDB(ExchangeDBContext dbContext)
  {
    ProgramCore.LogManager.Logging(AppNotification.ExchangeSaving, this.Type);

    // Keys come from GetPropertyID, for example "BinanceExchange.IsConnectSpot", and values are
    // "True" or "False".
    dbContext.AddRange(
      new DBSettingItem(GetPropertyID(nameof(IsConnectSpot)), IsConnectSpot.ToString()),
      new DBSettingItem(GetPropertyID(nameof(IsConnectFutures)), IsConnectFutures.ToString())
    );

    GlobalDOMConfig.SaveToDB(dbContext);
    MarketDataProvider.SaveToDB(dbContext);

    ProgramCore.LogManager.Logging(AppNotification.ExchangeSaved, this.Type);
  }

  public void LoadFromDB(ExchangeDBContext dbContext)
  {
    ProgramCore.LogManager.Logging(AppNotification.ExchangeLoading, this.Type);

    var connectFuturesSetting = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectSpot)));
    // A missing or unparsable entry gives true; only an entry that parses as false, such as
    // "false", gives false. Assigning through the property also disconnects connections when the
    // value changes.
    IsConnectSpot = connectFuturesSetting == null || !bool.TryParse(connectFuturesSetting.Data, out var needConnectFutures) || needConnectFutures;

    var connectSpotsSetting = dbContext.Find<DBSettingItem>(GetPropertyID(nameof(IsConnectFutures)));
    IsConnectFutures = connectSpotsSetting == null || !bool.TryParse(connectSpotsSetting.Data, out var needConnectSpots) || needConnectSpots;

    // Market data and DOM settings are restored before connections are re-added.
    MarketDataProvider.LoadFromDB(dbContext);
    GlobalDOMConfig.LoadFromDB(dbContext);

    LoadUserConnectionsFromDB(dbContext);

    ProgramCore.LogManager.Logging(AppNotification.ExchangeLoaded, this.Type);
  }

  public async Task<bool> ConnectMarketDataAsync(ExchangeCredential credential, CancellationTokenSource? cancellationTokenSource = null)
  {
    var needConnect = true;

    // When the provider is disabled, the method returns true without connecting.
    if (MarketDataProvider.IsEnabled)
    {
      // Waits out any connect or disconnect in progress so the status checked next is settled.
      await BaseRootMarketDataProvider.InProgressDelay(MarketDataProvider).ConfigureAwait(false);

      switch (MarketDataProvider.ShortStatus)
      {
        case ExchangeStatus.Disconnected:
          MarketDataProvider.Credential = credential;
          // The result is false only when this connect attempt returns false; the Connected and
          // InProgress cases keep true.
          needConnect &= await MarketDataProvider.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
          break;

        case ExchangeStatus.Connected:
        case ExchangeStatus.InProgress:
          break;
      }
    }

    return needConnect;
  }

  public async Task DisconnectMarketDataAsync()
  {
    await MarketDataProvider.DisconnectAsync().ConfigureAwait(false);
  }

  public async Task ReconnectMarketDataAsync()
  {
    await DisconnectMarketDataAsync().ConfigureAwait(false);

    // The restricted-location flag is cleared so the next connect is attempted again.
    MarketDataProvider.IsDisabledByRestrictedLocation = false;
    // A null credential is passed, so the Credential property is set to null whenever a connect
    // runs here.
    await ConnectMarketDataAsync(null!).ConfigureAwait(false);
  }

  public bool IsValidAPIKeyByLength(string apiKey)
  {
    // Only the length is checked: a 64-character key passes, while 63 or 65 characters fail.
    return apiKey.Length == 64;
  }

  public TimeframeMultipliers GetChartTimeframeMultipliers()
  {
    return TradingViewSymbol.GetDefaultMultipliers();
  }

  public KlineIntervalType[] GetSupportedTimeframe(SymbolType type)
  {
    return TradingViewSymbol.GetDefaultTimeframes();
  }

  public IWalletAuthService? GetWalletAuthService(NetworkType network)
  {
    return null;
  }

  public string GetDexQuotesAsset(Symbol symbol)
  {
    return symbol.QuoteAsset;
  }

  public bool DepthValidation(int depthType)
  {
    return true;
  }

  [MemberNotNull(nameof(Icon))]
  protected virtual void ImagesInitialization()
  {
    // A virtual hook, so variants can load their own image.
    Icon = new()
    {
      Source = SvgSource.Load(BinanceIconUri, null)
    };
  }

  protected virtual void SaveUserConnectionsToConfig(ExchangeDBContext context)
  {
    // Each connection's settings are added to the Binance connection table of the context.
    foreach (IExchangeUserConnection connection in this.UserConnections)
    {
      BinanceUserConnectionSettings? settings = connection.Settings as BinanceUserConnectionSettings;
      context.BinanceUserConnections.Add(settings!);
    }
  }
  protected virtual void LoadUserConnectionsFromDB(ExchangeDBContext context)
  {
    foreach (BinanceUserConnectionSettings connection in context.BinanceUserConnections)
    {
      // The table is shared by Binance variants, so only rows whose Type matches this exchange are
      // loaded.
      if (connection.Type == Type)
      {
        // Goes through AddUserConnection, so each loaded connection also lands in the app-wide
        // storage and gets its status handler.
        AddUserConnection(connection);
      }
    }
  }

  protected virtual string GetPropertyID(params object[] properties)
  {
    // Only the first argument is used, so at least one is required; nameof drops the type
    // argument, giving "BinanceExchange.IsConnectFutures" for every T.
    return $"{nameof(BinanceExchange<T>)}.{properties[0]}";
  }

  private void UserConnectionsCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs e)
  {
    // Other change types skip this switch and only recompute Status.
    switch (e.ChangingType)
    {
      case CollectionChangesType.Added:
        e.Sender.OnStatusChanged += ConnectionStatusChanged;
        break;

      case CollectionChangesType.Removed:
        e.Sender.OnStatusChanged -= ConnectionStatusChanged;

        // If removed the default connection then set DefaultExchangeUserConnection = null
        if (e.Sender == DefaultExchangeUserConnection)
        {
          DefaultExchangeUserConnection = null;
        }
        break;
    }

    // Status is recomputed from all connections after every collection change.
    Status = UserConnections.GetStatus();
  }

  private void ConnectionStatusChanged(object? sender, StatusChangedEventArgs e)
  {
    // Any single connection's status change recomputes the exchange status.
    Status = UserConnections.GetStatus();
  }
}
