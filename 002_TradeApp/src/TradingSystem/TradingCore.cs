/*
 * Holds the process-wide trading services as static singletons and drives their lifecycle. Most
 * services are created on first property read, so any access can construct one. Unless test mode
 * is on, the static constructor runs Initialize, which records the fast-clock base, opens the
 * account cache outside crypto builds and registers the product's exchanges. Crypto builds open
 * the cache later through InitializeProfileCache. LoadFromDB restores exchanges and then the
 * Braroro LK state, AutoConnect starts connections flagged for auto-connect, SaveToDB persists
 * exchanges and then the trading system, and Dispose tears the services down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Mocks;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Alerts;
using TradeApp.TradingSystem.Cache;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.TradingSystem.Braroro;
using TradeApp.Core.Product;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem;

internal static class TradingCore
{
	public const string DefaultUSDTAsset = "USDT";
	public const string DefaultUSDCAsset = "USDC";
	public const string DefaultUSDAsset = "USD";
	
	//order map evlavo constant
	internal const string CompanyOrderID = "EVLAVO";

	#region Fields

	/// <summary>
	/// Backing fields for the lazily created services. In crypto builds Dispose reads some of them
	/// directly, so it disposes only instances that already exist.
	/// </summary>
	private static IAlertsStorage? _alertsStorage;
	private static ITradingSystem? _tradingSystem;
	private static ExchangeStorage? _exchangeStorage;
	private static SymbolsManager? _symbolsManager;
	private static IExchangeUserConnectionStorage? _eucStorage;
	private static BraroroLK? _braroroLk;
	private static BraroroDensityLifetimeClient? _densityLifetimeClient;
	/// <summary>
	/// Offset between Unix milliseconds and Environment.TickCount64, captured by Initialize. It
	/// stays 0 in test mode until Initialize is called.
	/// </summary>
	private static long _fastClockBaseMs;
	private static BraroroHistoryServiceClient? _historyServiceClient;

	#endregion

	#region Static Constructor
	
	/// <summary>
	/// Runs on first access to any member. In test mode it skips Initialize, so ConfigureForTesting
	/// can install an ExchangeStorage before the lazy property would create one.
	/// </summary>
	static TradingCore()
	{
		if (TradingCoreTestSwitch.IsTestMode)
			return;

		Initialize();
	}

	#endregion

	#region Properties

	internal static bool IsDisposing { get; private set; }

	internal static IAlertsStorage AlertsStorage => _alertsStorage ??= new AlertsStorage();
	internal static ITradingSystem TradingSystem => _tradingSystem ??= new Trading.TradingSystem();
	internal static ExchangeStorage ExchangeStorage => _exchangeStorage ??= new ExchangeStorage();
	internal static IExchangeUserConnectionStorage ExchangeUserConnectionStorage => _eucStorage ??= new ExchangeConnectionStorage();

	internal static SymbolsManager SymbolsManager
	{
		get
		{
			// The startup traces below are emitted only on the call that actually builds the
			// manager; later reads return early.
			if (_symbolsManager is not null)
				return _symbolsManager;

			var startedAt = Stopwatch.GetTimestamp();
			ProgramCore.TraceCryptoStartup(
				"manager/symbols.begin",
				$"clockReady={ProgramCore.Clock is not null}; userDataLoaded={ProgramCore.IsUserDataLoaded}");
			_symbolsManager ??= new SymbolsManager();
			ProgramCore.TraceCryptoStartup("manager/symbols.end", elapsedSince: startedAt);
			return _symbolsManager;
		}
	}
	
	internal static BraroroLK BraroroLK => _braroroLk ??= new BraroroLK();

	internal static BraroroHistoryServiceClient HistoryClient => _historyServiceClient ??= new BraroroHistoryServiceClient();

	internal static BraroroDensityLifetimeClient DensityLifetimeClient => _densityLifetimeClient ??= new BraroroDensityLifetimeClient();

	/// <summary>
	/// Reading this creates the exchange storage if none exists yet.
	/// </summary>
	internal static bool IsDataBaseSaving => ExchangeStorage.IsSaving;

	#endregion

	#region Internal Methods

	//Инициализация обязательных для работы компонентов системы торговли
	internal static void Initialize()
	{
		// Example: if UtcNow is 1,000,000 ms while TickCount64 is 400, the base is 999,600.
		// GetFastUnixTimeMs then adds the current tick count to this base.
		_fastClockBaseMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;
		// The account cache opens before the prop connection is made: its constructor reads the
		// cached deals and results. Crypto builds initialise it later through InitializeProfileCache,
		// after the crypto profile is available.
		if (!ProductContext.Current.IsCrypto)
			InitializeAccountCache();
		// Goes through the ExchangeStorage property, so a storage installed earlier by
		// ConfigureForTesting receives these exchanges.
		AddInitialExchanges();
	}

	//Конец работы торговой системы
	internal static void Dispose()
	{
		ProgramCore.LogManager.Logging(AppNotification.TradingCoreDisposing);

		// The flag is raised before anything is torn down. Pending journal writes are completed
		// before the trading system is disposed.
		IsDisposing = true;
		_braroroLk?.CloudConfig?.CompletePendingJournalWrites();

		(_tradingSystem as IDisposable)?.Dispose();

		// Crypto builds dispose only instances that already exist. Other builds read the
		// properties, which create the manager and LK if absent and then dispose them.
		if (ProductContext.Current.IsCrypto) {
			_ = _symbolsManager?.DisposeAsync();
			_ = _braroroLk?.DisposeAsync();
		} else {
			_ = SymbolsManager.DisposeAsync();
			_ = BraroroLK.DisposeAsync();
		}

		_densityLifetimeClient?.Dispose();
		AccountCache.Dispose();

		// The exchanges are disposed concurrently and the combined task is not awaited. Dispose
		// can therefore return, and log that it finished, before they complete.
		_ = Task.WhenAll(ExchangeStorage.GetAll().Select(static x => x.DisposeAsync().AsTask()))
			.ConfigureAwait(false);

		ProgramCore.LogManager.Logging(AppNotification.TradingCoreDisposed);
	}

	//Сохранение состояния торговой системы в БД
	internal static void SaveToDB() => SaveToDB(throwOnError: false);

	internal static void SaveToDB(bool throwOnError)
	{
		// Returns without saving or logging when the program does not allow database saves.
		// Exchanges are saved before the trading system, and both receive the same throwOnError
		// flag.
		if (!ProgramCore.CanBeSavedToDB)
			return;

		ProgramCore.LogManager.Logging(AppNotification.TradingCoreSaving);
		
		ExchangeStorage.SaveToDB(throwOnError);
		TradingSystem.SaveToDB(throwOnError);

		ProgramCore.LogManager.Logging(AppNotification.TradingCoreSaved);
	}

	internal static void AutoConnect()
	{
		// Crypto builds must finish loading user data first; otherwise this throws before any
		// connection starts.
		if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
			throw new InvalidOperationException("Crypto user data has not finished loading.");

		foreach (var exchange in ExchangeStorage.GetAll())
		foreach (var connection in exchange.UserConnections)
		{
			// ConnectAsync is not awaited, so the loop starts every flagged connection without
			// waiting for earlier ones.
			if (connection.Settings.AutoConnect)
				connection.ConnectAsync();
		}
	}

	//Загрузка состояния торговой системы из БД
	internal static void LoadFromDB()
	{
		// Exchanges load before the Braroro LK state. Each phase is timed from its own Stopwatch
		// timestamp.
		var startedAt = Stopwatch.GetTimestamp();
		ProgramCore.TraceCryptoStartup("trading/exchanges.load.begin");
		ExchangeStorage.LoadFromDB();
		ProgramCore.TraceCryptoStartup("trading/exchanges.load.end", elapsedSince: startedAt);

		startedAt = Stopwatch.GetTimestamp();
		ProgramCore.TraceCryptoStartup("trading/lk.load.begin");
		BraroroLK.LoadFromDB();
		ProgramCore.TraceCryptoStartup("trading/lk.load.end", elapsedSince: startedAt);
	}

	/// <summary>
	/// Continuing the Initialize example: a later tick count of 1,400 gives 1,000,600 ms. The
	/// result does not follow wall-clock changes made after Initialize.
	/// </summary>
	internal static long GetFastUnixTimeMs() => Environment.TickCount64 + _fastClockBaseMs;

	/// <summary>
	/// Replaces the storage seen by every member that reads ExchangeStorage.
	/// </summary>
	internal static void ConfigureForTesting(ExchangeStorage exchangeStorage)
	    => _exchangeStorage = exchangeStorage;

	internal static void InitializeProfileCache() {
		// The read result is discarded; it only touches the current crypto profile before the
		// account cache is initialized.
		_ = ProgramCore.SavingManager.CryptoProfile.Current;
		InitializeAccountCache();
	}

	#endregion

	#region Private Methods

	private static void AddInitialExchanges()
	{
		// Prop builds register one exchange and create its user connection here. Other builds
		// register seventeen exchanges and add no user connections in this method.
		if (ProductContext.Current.IsProp) {
			var braroroExchnage = new Exchanges.PropBraroro.PropBraroroExchange();
			ExchangeStorage.AddExchange(braroroExchnage);
			braroroExchnage.AddUserConnection();
		} else {
			ExchangeStorage.AddExchange(new Exchanges.Binance.BinanceExchange<Models.TradingSystem.Exchanges.Binance.BinanceUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Binance.BraroroLink.BinanceBraroroExchange<Models.TradingSystem.Exchanges.Binance.BraroroLink.BraroroUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Bybit.BybitExchange<Models.TradingSystem.Exchanges.Bybit.BybitUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Bybit.BraroroLink.BybitBraroroExchange<Models.TradingSystem.Exchanges.Bybit.BraroroLink.BybitBraroroUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.OKX.OKXExchange<Models.TradingSystem.Exchanges.OKX.OKXUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.GateIo.GateIoExchange<Models.TradingSystem.Exchanges.GateIo.GateIoUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Bitget.BitgetExchange<Models.TradingSystem.Exchanges.Bitget.BitgetUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Bitget.BraroroLink.BitgetBraroroExchange<Models.TradingSystem.Exchanges.Bitget.BraroroLink.BitgetBraroroUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Mexc.MexcExchange<Models.TradingSystem.Exchanges.Mexc.MexcUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Kucoin.KucoinExchange<Models.TradingSystem.Exchanges.Kucoin.KucoinUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Hyperliquid.HyperliquidExchange<Models.TradingSystem.Exchanges.Hyperliquid.HyperliquidUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Aster.AsterExchange<Models.TradingSystem.Exchanges.Aster.AsterUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.UpBit.UpBitExchange<Models.TradingSystem.Exchanges.UpBit.UpBitUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.BingX.BingXExchange<Models.TradingSystem.Exchanges.BingX.BingXUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.BinanceAlpha.BinanceAlphaExchange<Models.TradingSystem.Exchanges.BinanceAlpha.BinanceAlphaUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Kraken.KrakenExchange<Models.TradingSystem.Exchanges.Kraken.KrakenUserConnectionSettings>());
			ExchangeStorage.AddExchange(new Exchanges.Coinbase.CoinbaseExchange<Models.TradingSystem.Exchanges.Coinbase.CoinbaseUserConnectionSettings>());
		}
	}

	private static void InitializeAccountCache()
	    => AccountCache.Initialize();

	#endregion
}
