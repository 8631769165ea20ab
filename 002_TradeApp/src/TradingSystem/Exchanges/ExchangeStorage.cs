/*
 * Keeps one exchange per ExchangeType, with a read-only snapshot sorted for enumeration, and
 * raises the price-level events the rest of the program listens to. It saves connections, exchange
 * settings, chart drawings, price levels, the exceptions table and the triggered-alert history
 * through ExchangeDBContext. Each save runs in its own transaction, and _saveLock lets only one
 * run at a time. Drawing and level saves are only queued at first: symbols wait in two concurrent
 * maps until the deferred executor calls _pendingSymbolSaver. LoadFromDB fills only the exchanges
 * already added, so AddExchange must come first. The Get*Config lookups send each Braroro variant
 * type to its base exchange's shared settings.
 */
using Avalonia.Threading;
using LiveChartsCore.SkiaSharpView.Avalonia;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.Layout;
using TradeApp.Models.Notification;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.BraroroLink;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.BraroroLink;
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.BraroroLink;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Models.TradingSystem.Exchanges.OKX;
using TradeApp.Models.TradingSystem.Exchanges.UpBit;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.Chart.Drawings;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Enumerating it yields the sorted snapshot, not the dictionary's order.
/// </summary>
internal sealed class ExchangeStorage : IEnumerable<IExchange>
{
    /// <summary>
    /// Guards ExecutedAlertsHistorySource. Every add, clear, remove, load and copy-to-context in
    /// this class takes it, but the public getter hands out the list itself, and outside code reads
    /// it without this lock.
    /// </summary>
    private readonly Lock _additionalAccess;

    /// <summary>
    /// One entry per ExchangeType. AddExchange keeps the first exchange given for a type and
    /// ignores any later one.
    /// </summary>
    private readonly Dictionary<ExchangeType, IExchange> _exchanges;

    /// <summary>
    /// Makes SaveConnectionsToDB, SaveToDB and SavePendingDrawingsAndLevels run one at a time. Each
    /// of them opens its own context and transaction.
    /// </summary>
    private readonly Lock _saveLock;

    /// <summary>
    /// Symbols whose drawings wait to be saved, keyed by GetHashCode. TryAdd makes repeated
    /// requests for the same symbol before a flush collapse into one entry.
    /// </summary>
    private readonly ConcurrentDictionary<int, Symbol> _savingDrawingsMap;

    /// <summary>
    /// Symbols whose price levels wait to be saved. It is keyed and collapsed the same way as
    /// _savingDrawingsMap.
    /// </summary>
    private readonly ConcurrentDictionary<int, Symbol> _savingLevelsMap;

    /// <summary>
    /// Every queued save reaches the database through this executor, which runs
    /// _pendingSymbolSaver. The restart methods pause and resume it.
    /// </summary>
    private readonly DeferredExecutor _saveScheduler;

    /// <summary>
    /// Rebuilt by SortDictionary after each add or remove. The field is swapped for a new
    /// collection, so an enumeration already running keeps the old order.
    /// </summary>
    private ReadOnlyCollection<IExchange> _sortedExchanges;

    /// <summary>
    /// The Raise* methods below invoke these events on the caller's thread. Handlers have finished
    /// by the time those methods return.
    /// </summary>
    public event EventHandler<PriceLevelEventArgs>? OnPriceLevelAdded;

    public event EventHandler<PriceLevelEventArgs>? OnPriceLevelAlerted;

    public event EventHandler<PriceLevelEventArgs>? OnPriceLevelResetAlert;

    public event EventHandler<PriceLevelEventArgs>? OnPriceLevelResetAlertedState;

    public event EventHandler<PriceLevelEventArgs>? OnPriceLevelEdited;

    public event EventHandler<PriceLevelsEventArgs>? OnPriceLevelsRemoved;

    public event EventHandler<PriceLevelsEventArgs>? OnHistoryPriceLevelRemoved;

    public event EventHandler<AlertsTableType>? OnPriceLevelsClear;

    public int Count => _exchanges.Count;

    /// <summary>
    /// Triggered alerts held in memory. LoadFromDB appends rows from the database,
    /// RaisePriceLevelAlerted appends new ones, and each pending flush writes the whole list back
    /// after deleting the stored rows.
    /// </summary>
    public List<ExecutedAlertRecord> ExecutedAlertsHistorySource { get; private set; }

    /// <summary>
    /// True while SaveConnectionsToDB or SaveToDB runs. It is set before _saveLock is taken, so a
    /// SaveToDB call made during that wait returns without saving. The pending drawing and level
    /// flush never sets it.
    /// </summary>
    public bool IsSaving { get; private set; }

    /// <summary>
    /// Distinct OwnerID values from the DOM price-level table. The property stays unassigned until
    /// LoadFromDB runs LoadOwnerIdsFromDB.
    /// </summary>
    internal HashSet<int> PriceLevelOwnerIds { get; private set; }

    /// <summary>
    /// Distinct OwnerID values from the chart drawing table, filled in the same pass as
    /// PriceLevelOwnerIds.
    /// </summary>
    internal HashSet<int> DrawingOwnerIds { get; private set; }

    /// <summary>
    /// Distinct OwnerID values from the VChartDrawingObjects table, filled in the same pass.
    /// </summary>
    internal HashSet<int> VDrawingOwnerIds { get; private set; }

    public ExchangeStorage()
    {
        _additionalAccess = new Lock();
        _exchanges = [];
        _saveLock = new Lock();
        _savingDrawingsMap = [];
        _savingLevelsMap = [];
        _saveScheduler = new DeferredExecutor(1000);
        // An empty snapshot lets GetAll and foreach work before any exchange is added.
        _sortedExchanges = new ReadOnlyCollection<IExchange>([]);
        ExecutedAlertsHistorySource = [];
    }

    /// <summary>
    /// This is the plain dictionary lookup, so an unregistered type throws KeyNotFoundException.
    /// Call Contains first when the type may be missing.
    /// </summary>
    public IExchange this[ExchangeType exchangeType] => _exchanges[exchangeType];

    public bool Contains(ExchangeType exchangeType) => _exchanges.ContainsKey(exchangeType);

    /// <summary>
    /// Maps Binance and Bybit to their Braroro variants. Throws KeyNotFoundException if either
    /// type, or its variant, is not registered.
    /// </summary>
    public IExchange GetBraroro(ExchangeType exchangeType)
    {
        IExchange thisExchange = this[exchangeType];
        // An exchange that already reports IsBraroro is returned as it is, so passing a variant
        // type is harmless.
        if (thisExchange.IsBraroro)
        {
            return thisExchange;
        }

        return exchangeType switch
        {
            ExchangeType.Binance => this[ExchangeType.BinanceBraroro],
            ExchangeType.Bybit => this[ExchangeType.BybitBraroro],
            _ => thisExchange
        };
    }

    /// <summary>
    /// The snapshot comes sorted by type priority, then by ordinal title.
    /// </summary>
    public IReadOnlyCollection<IExchange> GetAll() => _sortedExchanges;

    /// <summary>
    /// Returns null for an unregistered type. Otherwise it prefers the exchange itself when it has
    /// any user connections, then its paired counterpart when that one has some, and else falls
    /// back to itself. Example: the base type has no connections and its Braroro variant has two,
    /// so the variant is returned.
    /// </summary>
    public IExchange? GetRelatedExchange(ExchangeType exchangeType)
    {
        if (!_exchanges.ContainsKey(exchangeType))
        {
            return null;
        }

        IExchange thisExchange = this[exchangeType]!;
        if (thisExchange.UserConnections!.Any())
        {
            return thisExchange;
        }

        // Only two base types have a counterpart, and the pairing works in both directions. Every
        // other type keeps its own exchange.
        ExchangeType? relatedType = exchangeType switch
        {
            ExchangeType.Binance => ExchangeType.BinanceBraroro,
            ExchangeType.BinanceBraroro => ExchangeType.Binance,
            ExchangeType.Bybit => ExchangeType.BybitBraroro,
            ExchangeType.BybitBraroro => ExchangeType.Bybit,
            _ => null
        };

        if (relatedType is null)
        {
            return thisExchange;
        }

        // This goes through the indexer, so a counterpart that is not registered throws here.
        IExchange relatedExchange = this[relatedType.Value];
        if (!relatedExchange.UserConnections!.Any())
        {
            return thisExchange;
        }

        return relatedExchange;
    }

    /// <summary>
    /// A second exchange with the same Type is dropped silently, and the order is rebuilt only when
    /// something was actually added.
    /// </summary>
    public void AddExchange(IExchange exchange)
    {
        if (!_exchanges.TryAdd(exchange.Type, exchange))
        {
            return;
        }

        SortDictionary();
    }

    /// <summary>
    /// Removes by Type, so it takes out whatever exchange is stored under that type, even when that
    /// is a different instance from the argument.
    /// </summary>
    public bool RemoveExchange(IExchange exchange)
    {
        if (!_exchanges.Remove(exchange.Type))
        {
            return false;
        }

        SortDictionary();

        return true;
    }

    public IEnumerator<IExchange> GetEnumerator()
    {
        return _sortedExchanges.GetEnumerator();
    }

    /// <summary>
    /// Replaces every stored user connection with the current ones. It deletes all 11 connection
    /// tables, each exchange then adds its own rows, and one transaction covers both steps. If
    /// anything fails, the rollback leaves the old rows in place instead of empty tables.
    /// </summary>
    internal void SaveConnectionsToDB(bool throwOnError)
    {
        LogManager.Logging(AppNotification.UserConnectionsSaving);
        // Set before the lock is taken, so a SaveToDB started while this one waits for the lock is
        // turned away.
        IsSaving = true;
        IDbContextTransaction? tx = null;
        using (_saveLock.EnterScope())
        {
            try
            {
                using var context = new ExchangeDBContext();

                // ExecuteDelete bypasses the change tracker and runs against the database at once.
                // Only this transaction ties those deletes to the inserts done by SaveChanges.
                tx = context.Database.BeginTransaction();

                context.BinanceUserConnections.ExecuteDelete();
                context.BraroroUserConnections.ExecuteDelete();
                context.BybitUserConnections.ExecuteDelete();
                context.BybitBraroroUserConnections.ExecuteDelete();
                context.OKXUserConnections.ExecuteDelete();
                context.GateIoUserConnections.ExecuteDelete();
                context.BitgetUserConnections.ExecuteDelete();
                context.MexcUserConnections.ExecuteDelete();
                context.KucoinUserConnections.ExecuteDelete();
                context.AstertUserConnections.ExecuteDelete();
                context.HyperliquidUserConnections.ExecuteDelete();

                foreach (IExchange exchange in GetAll())
                {
                    exchange.SaveUserConnectionsToDB(context);
                }

                context.SaveChanges();
                tx.Commit();

                LogManager.Logging(AppNotification.UserConnectionsSaved);
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.DBSavingExchangeConnectionsError, ex);
                // tx is still null if BeginTransaction itself threw, and DBUtility.Rollback is
                // handed that value.
                DBUtility.Rollback(tx, DBUtility.RollbackType.ExchangeStorage);
                // When throwOnError is false, the failure is only logged and the caller sees a
                // normal return.
                if (throwOnError)
                {
                    throw;
                }
            }
            finally
            {
                // Runs on both success and failure, so IsSaving never stays stuck at true.
                tx?.Dispose();
                IsSaving = false;
            }
        }
    }

    /// <summary>
    /// Rewrites the Config and MarketDataSettings tables from every registered exchange inside one
    /// transaction. Otherwise it follows the same delete, insert, commit order as
    /// SaveConnectionsToDB.
    /// </summary>
    internal void SaveToDB(bool throwOnError)
    {
        LogManager.Logging(AppNotification.ExchangeStorageSaving);

        // An overlapping call throws when throwOnError is set. Without it, the call logs a
        // cancellation and returns.
        if (throwOnError && IsSaving)
        {
            throw new InvalidOperationException("A settings save is already running.");
        }

        if (IsSaving)
        {
            LogManager.Logging(AppNotification.ExchangeStorageSaveCancelled);
            return;
        }

        IsSaving = true;
        IDbContextTransaction? tx = null;
        using (_saveLock.EnterScope())
        {
            try
            {
                using var context = new ExchangeDBContext();
                tx = context.Database.BeginTransaction();
                context.Config.ExecuteDelete();
                context.MarketDataSettings.ExecuteDelete();
                foreach (IExchange exchange in GetAll())
                {
                    exchange.SaveToDB(context);
                }

                context.SaveChanges();
                tx.Commit();

                LogManager.Logging(AppNotification.ExchangeStorageSaved);
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.DBSavingExchangeConnectionsError, ex);
                DBUtility.Rollback(tx, DBUtility.RollbackType.ExchangeStorage);
                if (throwOnError)
                {
                    throw;
                }
            }
            finally
            {
                tx?.Dispose();
                IsSaving = false;
            }
        }
    }

    /// <summary>
    /// Waits for the scheduler's pause, then flushes every queued symbol at once with throwOnError
    /// true. A failure therefore puts the symbols back in the queue and reaches the caller. After
    /// ConfigureAwait(false), the flush may run on a thread-pool thread.
    /// </summary>
    internal async Task SavePendingForRestartAsync()
    {
        await _saveScheduler.PauseAndWaitAsync().ConfigureAwait(false);
        SavePendingDrawingsAndLevels(true);
    }

    /// <summary>
    /// Counterpart of the pause in SavePendingForRestartAsync.
    /// </summary>
    internal void ResumePendingSaves()
    {
        _saveScheduler.Resume();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void SaveConnectionsToDB() => SaveConnectionsToDB(false);

    /// <summary>
    /// Only queues the symbol. Nothing reaches the database until the scheduler runs
    /// _pendingSymbolSaver.
    /// </summary>
    public void SaveDrawingsToDB(Symbol symbol)
    {
        _savingDrawingsMap.TryAdd(symbol.GetHashCode(), symbol);
        _saveScheduler.Execute(_pendingSymbolSaver);
    }

    public void SaveLevelsToDB(Symbol symbol)
    {
        _savingLevelsMap.TryAdd(symbol.GetHashCode(), symbol);
        _saveScheduler.Execute(_pendingSymbolSaver);
    }

    /// <summary>
    /// Queues no symbol. The flush still rewrites the exceptions table and the executed-alert
    /// table, and those are the rows this call needs saved.
    /// </summary>
    public void SaveNotificationsToDB()
    {
        _saveScheduler.Execute(_pendingSymbolSaver);
    }

    public void SaveToDB() => SaveToDB(false);

    /// <summary>
    /// One context serves the whole load, in this order: exceptions, alert history, owner IDs, then
    /// each exchange in sorted order. The alert history is appended to what the list already holds.
    /// </summary>
    public void LoadFromDB()
    {
        LogManager.Logging(AppNotification.ExchangeStorageLoading);

        using var context = new ExchangeDBContext();

        Notifier.TableNotifier.LoadExceptionsSourceFromDB(context);
        LoadExecutedAlertsHistorySourceFromDB(context);
        LoadOwnerIdsFromDB(context);

        foreach (IExchange exchange in GetAll())
        {
            exchange.LoadFromDB(context);
        }

        LogManager.Logging(AppNotification.ExchangeStorageLoaded);
    }

    /// <summary>
    /// Scans every connection of every exchange in TradingCore.ExchangeStorage and returns one more
    /// than the highest VisualOrder, or 0 when there are no connections. Example: orders 0, 3 and 1
    /// give 4.
    /// </summary>
    public int GetNextVisualOrder()
    {
        int max = -1;
        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            foreach (IExchangeUserConnection connection in exchange.UserConnections!)
            {
                max = Math.Max(connection!.Settings.VisualOrder, max);
            }
        }

        return max != -1 ? max + 1 : 0;
    }

    /// <summary>
    /// Braroro variants share the settings of their base exchange. Each mapped exchange must be
    /// registered, or the indexer throws; unmapped types throw NotSupportedException.
    /// </summary>
    public BaseDOMExchangeConfig GetDOMConfig(ExchangeType type) => type switch
    {
        ExchangeType.Binance or ExchangeType.BinanceBraroro => TradingCore.ExchangeStorage[ExchangeType.Binance]!.GlobalDOMConfig,
        ExchangeType.Bybit or ExchangeType.BybitBraroro => TradingCore.ExchangeStorage[ExchangeType.Bybit]!.GlobalDOMConfig,
        ExchangeType.OKX => TradingCore.ExchangeStorage[ExchangeType.OKX]!.GlobalDOMConfig,
        ExchangeType.GateIo => TradingCore.ExchangeStorage[ExchangeType.GateIo]!.GlobalDOMConfig,
        ExchangeType.Bitget or ExchangeType.BitgetBraroro => TradingCore.ExchangeStorage[ExchangeType.Bitget]!.GlobalDOMConfig,
        ExchangeType.Mexc => TradingCore.ExchangeStorage[ExchangeType.Mexc]!.GlobalDOMConfig,
        ExchangeType.Kucoin => TradingCore.ExchangeStorage[ExchangeType.Kucoin]!.GlobalDOMConfig,
        ExchangeType.Hyperliquid => TradingCore.ExchangeStorage[ExchangeType.Hyperliquid]!.GlobalDOMConfig,
        ExchangeType.Aster => TradingCore.ExchangeStorage[ExchangeType.Aster]!.GlobalDOMConfig,
        ExchangeType.UpBit => TradingCore.ExchangeStorage[ExchangeType.UpBit]!.GlobalDOMConfig,
        ExchangeType.BingX => TradingCore.ExchangeStorage[ExchangeType.BingX]!.GlobalDOMConfig,
        ExchangeType.BinanceAlpha => TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha]!.GlobalDOMConfig,
        ExchangeType.Prop => TradingCore.ExchangeStorage[ExchangeType.Prop]!.GlobalDOMConfig,
        ExchangeType.Kraken => TradingCore.ExchangeStorage[ExchangeType.Kraken]!.GlobalDOMConfig,
        ExchangeType.Coinbase => TradingCore.ExchangeStorage[ExchangeType.Coinbase]!.GlobalDOMConfig,
        _ => throw new NotSupportedException(type.GetDescription())
    };

    /// <summary>
    /// Uses the same type mapping and the same exceptions as GetDOMConfig, but returns the shared
    /// notification settings.
    /// </summary>
    public NotificationExchangeConfig GetNotificationConfig(ExchangeType type) => type switch
    {
        ExchangeType.Binance or ExchangeType.BinanceBraroro => TradingCore.ExchangeStorage[ExchangeType.Binance]!.GlobalNotificationConfig,
        ExchangeType.Bybit or ExchangeType.BybitBraroro => TradingCore.ExchangeStorage[ExchangeType.Bybit]!.GlobalNotificationConfig,
        ExchangeType.OKX => TradingCore.ExchangeStorage[ExchangeType.OKX]!.GlobalNotificationConfig,
        ExchangeType.GateIo => TradingCore.ExchangeStorage[ExchangeType.GateIo]!.GlobalNotificationConfig,
        ExchangeType.Bitget or ExchangeType.BitgetBraroro => TradingCore.ExchangeStorage[ExchangeType.Bitget]!.GlobalNotificationConfig,
        ExchangeType.Mexc => TradingCore.ExchangeStorage[ExchangeType.Mexc]!.GlobalNotificationConfig,
        ExchangeType.Kucoin => TradingCore.ExchangeStorage[ExchangeType.Kucoin]!.GlobalNotificationConfig,
        ExchangeType.Hyperliquid => TradingCore.ExchangeStorage[ExchangeType.Hyperliquid]!.GlobalNotificationConfig,
        ExchangeType.Aster => TradingCore.ExchangeStorage[ExchangeType.Aster]!.GlobalNotificationConfig,
        ExchangeType.UpBit => TradingCore.ExchangeStorage[ExchangeType.UpBit]!.GlobalNotificationConfig,
        ExchangeType.BingX => TradingCore.ExchangeStorage[ExchangeType.BingX]!.GlobalNotificationConfig,
        ExchangeType.BinanceAlpha => TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha]!.GlobalNotificationConfig,
        ExchangeType.Prop => TradingCore.ExchangeStorage[ExchangeType.Prop]!.GlobalNotificationConfig,
        ExchangeType.Kraken => TradingCore.ExchangeStorage[ExchangeType.Kraken]!.GlobalNotificationConfig,
        ExchangeType.Coinbase => TradingCore.ExchangeStorage[ExchangeType.Coinbase]!.GlobalNotificationConfig,
        _ => throw new NotSupportedException(type.GetDescription())
    };

    /// <summary>
    /// Uses the same mapping again and returns the shared GlobalVolumes of the base exchange.
    /// </summary>
    public GlobalVolumes GetGlobalVolumes(ExchangeType type) => type switch
    {
        ExchangeType.Binance or ExchangeType.BinanceBraroro => TradingCore.ExchangeStorage[ExchangeType.Binance]!.GlobalVolumes,
        ExchangeType.Bybit or ExchangeType.BybitBraroro => TradingCore.ExchangeStorage[ExchangeType.Bybit]!.GlobalVolumes,
        ExchangeType.OKX => TradingCore.ExchangeStorage[ExchangeType.OKX]!.GlobalVolumes,
        ExchangeType.GateIo => TradingCore.ExchangeStorage[ExchangeType.GateIo]!.GlobalVolumes,
        ExchangeType.Bitget or ExchangeType.BitgetBraroro => TradingCore.ExchangeStorage[ExchangeType.Bitget]!.GlobalVolumes,
        ExchangeType.Mexc => TradingCore.ExchangeStorage[ExchangeType.Mexc]!.GlobalVolumes,
        ExchangeType.Kucoin => TradingCore.ExchangeStorage[ExchangeType.Kucoin]!.GlobalVolumes,
        ExchangeType.Hyperliquid => TradingCore.ExchangeStorage[ExchangeType.Hyperliquid]!.GlobalVolumes,
        ExchangeType.Aster => TradingCore.ExchangeStorage[ExchangeType.Aster]!.GlobalVolumes,
        ExchangeType.UpBit => TradingCore.ExchangeStorage[ExchangeType.UpBit]!.GlobalVolumes,
        ExchangeType.BingX => TradingCore.ExchangeStorage[ExchangeType.BingX]!.GlobalVolumes,
        ExchangeType.BinanceAlpha => TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha]!.GlobalVolumes,
        ExchangeType.Prop => TradingCore.ExchangeStorage[ExchangeType.Prop]!.GlobalVolumes,
        ExchangeType.Kraken => TradingCore.ExchangeStorage[ExchangeType.Kraken]!.GlobalVolumes,
        ExchangeType.Coinbase => TradingCore.ExchangeStorage[ExchangeType.Coinbase]!.GlobalVolumes,
        _ => throw new NotSupportedException(type.GetDescription())
    };

    /// <summary>
    /// Braroro variants use the base exchange's trading config, as in the other Get*Config lookups.
    /// </summary>
    public TradingExchangeConfig GetTradingConfig(ExchangeType exchangeType) => exchangeType switch
    {
        ExchangeType.BingX => TradingCore.ExchangeStorage[ExchangeType.BingX]!.GlobalTradingConfig,
        ExchangeType.Binance or ExchangeType.BinanceBraroro => TradingCore.ExchangeStorage[ExchangeType.Binance]!.GlobalTradingConfig,
        ExchangeType.Bybit or ExchangeType.BybitBraroro => TradingCore.ExchangeStorage[ExchangeType.Bybit]!.GlobalTradingConfig,
        ExchangeType.OKX => TradingCore.ExchangeStorage[ExchangeType.OKX]!.GlobalTradingConfig,
        ExchangeType.GateIo => TradingCore.ExchangeStorage[ExchangeType.GateIo]!.GlobalTradingConfig,
        ExchangeType.Bitget or ExchangeType.BitgetBraroro => TradingCore.ExchangeStorage[ExchangeType.Bitget]!.GlobalTradingConfig,
        ExchangeType.Mexc => TradingCore.ExchangeStorage[ExchangeType.Mexc]!.GlobalTradingConfig,
        ExchangeType.Kucoin => TradingCore.ExchangeStorage[ExchangeType.Kucoin]!.GlobalTradingConfig,
        ExchangeType.Hyperliquid => TradingCore.ExchangeStorage[ExchangeType.Hyperliquid]!.GlobalTradingConfig,
        ExchangeType.Aster => TradingCore.ExchangeStorage[ExchangeType.Aster]!.GlobalTradingConfig,
        ExchangeType.UpBit => TradingCore.ExchangeStorage[ExchangeType.UpBit]!.GlobalTradingConfig,
        ExchangeType.BinanceAlpha => TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha]!.GlobalTradingConfig,
        ExchangeType.Prop => TradingCore.ExchangeStorage[ExchangeType.Prop]!.GlobalTradingConfig,
        ExchangeType.Kraken => TradingCore.ExchangeStorage[ExchangeType.Kraken]!.GlobalTradingConfig,
        ExchangeType.Coinbase => TradingCore.ExchangeStorage[ExchangeType.Coinbase]!.GlobalTradingConfig,
        _ => throw new NotSupportedException(exchangeType.GetDescription())
    };

    /// <summary>
    /// A null symbol is ignored. Otherwise alert notifications for the symbol are closed in every
    /// main window, and handlers are told that its alerts were reset.
    /// </summary>
    public void RaiseSymbolAlertsReset(Symbol symbol)
    {
        if (symbol is null)
        {
            return;
        }

        // Notification windows belong to the UI thread, so the close is posted there. When the
        // caller is already on the UI thread, it runs after the event below has been handled.
        Dispatcher.UIThread.Post(CloseSymbolAlertNotifications);

        this.OnPriceLevelResetAlert?.Invoke(this, new PriceLevelEventArgs(symbol, null));

        void CloseSymbolAlertNotifications()
        {
            foreach (MainWindow mainWindow in DockingManager.GetMainWindows())
            {
                mainWindow.NotificationManager.CloseAlertsBySymbol(symbol);
            }
        }
    }

    public void RaisePriceLevelAlerted(Symbol symbol, IPriceLevel level, string? alertSignal = null, decimal? volume = null, NotificationVolumeType? volumeType = null, bool isSilentForUser = false)
    {
        // The same row ID goes into the history record and into the event args. Later,
        // RaiseHistoryExecutedPriceLevelsRemoved matches records by it.
        Guid rowIdentifier = GuidUtility.GenerateNotCryptoQualityGuid();

        // Only Simple or Signal levels are recorded, and only if one of these holds: the level is
        // repeatable, the level is a DrawingObject, or the level is not equal to the entry stored
        // under its ID in symbol.PriceLevels and it carries a non-blank signal or a volume.
        // Example: a non-repeatable Simple level that equals its stored entry and has signal text
        // is not recorded, but the event below still fires.
        if (level.Type is PriceLevelType.Simple or PriceLevelType.Signal
            && (level.IsRepeatable || level is DrawingObject || (symbol.PriceLevels[level.ID] != level && (!string.IsNullOrWhiteSpace(alertSignal) || volume.HasValue))))
        {
            AddToPriceLevelAlertsHistory(symbol, level, rowIdentifier, alertSignal, volume, volumeType);
        }

        this.OnPriceLevelAlerted?.Invoke(this, new PriceLevelEventArgs(symbol, level, rowIdentifier, alertSignal, volume, volumeType)
        {
            IsSilentForUser = isSilentForUser
        });
    }

    public void RaisePriceLevelResetAlertedState(Symbol symbol, IPriceLevel level)
    {
        this.OnPriceLevelResetAlertedState?.Invoke(this, new PriceLevelEventArgs(symbol, level));
    }

    public void RaisePriceLevelAdded(Symbol symbol, IPriceLevel level, bool isLoading)
    {
        this.OnPriceLevelAdded?.Invoke(this, new PriceLevelEventArgs(symbol, level)
        {
            IsLoading = isLoading
        });
    }

    public void RaisePriceLevelEdited(Symbol symbol, IPriceLevel level)
    {
        // Guid.Empty marks an edit that has no row in the history.
        this.OnPriceLevelEdited?.Invoke(this, new PriceLevelEventArgs(symbol, level, Guid.Empty));
    }

    public void RaisePriceLevelsRemoved(Symbol symbol, IEnumerable<IPriceLevel> levels, bool isShadowRemove = false)
    {
        this.OnPriceLevelsRemoved?.Invoke(this, new PriceLevelsEventArgs(symbol, levels, isShadowRemove));
    }

    /// <summary>
    /// Removes the matching records and queues a flush, so the stored rows follow the list.
    /// Handlers are notified afterwards.
    /// </summary>
    public void RaiseHistoryExecutedPriceLevelsRemoved(IEnumerable<Guid> rowIdentifiers)
    {
        RemoveExecutedPriceLevelsHistory(rowIdentifiers);
        this.OnHistoryPriceLevelRemoved?.Invoke(this, new PriceLevelsEventArgs() { IDs = rowIdentifiers });
    }

    public void RaisePriceLevelsClear(AlertsTableType table)
    {
        // Only a clear of the triggered alerts empties their history.
        if (table == AlertsTableType.Executed)
        {
            ClearExecutedPriceLevelsHistory();
        }
        // Handlers are notified for every table type, not only for Executed.
        this.OnPriceLevelsClear?.Invoke(this, table);
    }

    /// <summary>
    /// Keeps currentConnection unless it is null or Disconnected. Otherwise it chooses, in order:
    /// the favorite if it is not Disconnected, then the first connection that is not Disconnected,
    /// then the favorite even when Disconnected, or the first connection when there is no favorite.
    /// An empty list gives null.
    /// </summary>
    public void UpdateDefaultConnection(IExchange exchange, IExchangeUserConnection? currentConnection)
    {
        if (currentConnection != null && currentConnection.Status != ExchangeStatus.Disconnected)
        {
            // Если стейт коннекта, с которым мы по прежнему согласны
            return;
        }

        if (exchange.UserConnections == null)
        {
            return;
        }

        // Only the first connection flagged IsFavorite counts. Any later favorites are ignored.
        IExchangeUserConnection? favoriteConnection = exchange.UserConnections?.FirstOrDefault(u => u.Settings.IsFavorite);
        if (favoriteConnection == null)
        {
            // Если нет фаворита, то даем подключенный коннект с технической ошибкой (или любой коннект)
            exchange.DefaultExchangeUserConnection = exchange.UserConnections?.FirstOrDefault(u => u.Status != ExchangeStatus.Disconnected) ?? exchange.UserConnections?.FirstOrDefault();
        }
        else if (favoriteConnection.Status == ExchangeStatus.Disconnected)
        {
            // Если фаворит отключен - даем подключенный
            exchange.DefaultExchangeUserConnection = exchange.UserConnections?.FirstOrDefault(u => u.Status != ExchangeStatus.Disconnected) ?? favoriteConnection;
        }
        else
        {
            exchange.DefaultExchangeUserConnection = favoriteConnection;
        }
    }

    /// <summary>
    /// The record exists only in memory until the next flush rewrites the ExecutedAlertsRecords
    /// table.
    /// </summary>
    private void AddToPriceLevelAlertsHistory(Symbol symbol, IPriceLevel level, Guid rowIdentifier, string? alertSignal = null, decimal? volume = null, NotificationVolumeType? volumeType = null)
    {
        using (_additionalAccess.EnterScope())
        {
            ExecutedAlertRecord record = new(symbol, level, rowIdentifier)
            {
                AlertSignal = alertSignal,
                Volume = volume,
                VolumeType = volumeType
            };

            this.ExecutedAlertsHistorySource.Add(record);
        }
    }

    /// <summary>
    /// Queues no save of its own. The stored rows stay until the next flush rewrites the table from
    /// the now-empty list.
    /// </summary>
    private void ClearExecutedPriceLevelsHistory()
    {
        using (_additionalAccess.EnterScope())
        {
            this.ExecutedAlertsHistorySource.Clear();
        }
    }

    private void RemoveExecutedPriceLevelsHistory(IEnumerable<Guid> rowIdentifiers)
    {
        using (_additionalAccess.EnterScope())
        {
            // Each record is checked against the whole rowIdentifiers sequence.
            this.ExecutedAlertsHistorySource.RemoveAll(x => rowIdentifiers.Contains(x.ID));
        }

        _saveScheduler.Execute(_pendingSymbolSaver);
    }

    /// <summary>
    /// Copies the list under the lock, so no alert can be added while Select walks it. The caller
    /// must already have deleted the old rows in the same transaction, or the entries would be
    /// stored twice.
    /// </summary>
    private void SaveExecutedAlertsHistorySourceToDB(ExchangeDBContext context)
    {
        using (_additionalAccess.EnterScope())
        {
            List<DBExecutedAlertRecord> records = this.ExecutedAlertsHistorySource.Select(record => new DBExecutedAlertRecord(record)).ToList();

            context.AddRange(records);
        }
    }

    private void LoadExecutedAlertsHistorySourceFromDB(ExchangeDBContext context)
    {
        using (_additionalAccess.EnterScope())
        {
            // AsNoTracking keeps these rows out of the context's change tracker, because the
            // entities are only converted and never saved back.
            foreach (DBExecutedAlertRecord record in context.ExecutedAlertsRecords.AsNoTracking().ToList())
            {
                this.ExecutedAlertsHistorySource.Add(record.GetSource());
            }
        }
    }

    /// <summary>
    /// throwOnError follows ProductContext.Current.IsCrypto. Only when that is true does a failed
    /// flush re-queue its symbols and rethrow. Otherwise the failure is logged and those symbols
    /// leave the queue.
    /// </summary>
    private void _pendingSymbolSaver()
    {
        SavePendingDrawingsAndLevels(ProductContext.Current.IsCrypto);
    }

    /// <summary>
    /// Empties both queues before taking the lock. A symbol queued after this point waits for the
    /// next run, so it is never lost in the middle of a save.
    /// </summary>
    private void SavePendingDrawingsAndLevels(bool throwOnError)
    {
        List<Symbol> drawingsSymbols = _savingDrawingsMap.Values.ToList();
        foreach (Symbol queued in drawingsSymbols)
        {
            _savingDrawingsMap.TryRemove(queued.GetHashCode(), out _);
        }

        List<Symbol> levelsSymbols = _savingLevelsMap.Values.ToList();
        foreach (Symbol queued in levelsSymbols)
        {
            _savingLevelsMap.TryRemove(queued.GetHashCode(), out _);
        }

        ExchangeDBContext? context = null;
        IDbContextTransaction? tx = null;
        Action? afterSaveAction = null;
        bool saved = false;
        using (_saveLock.EnterScope())
        {
            try
            {
                context = new ExchangeDBContext();
                tx = context.Database.BeginTransaction();
                // The Exceptions and ExecutedAlertsRecords tables are deleted and rewritten on
                // every flush, even when no symbol is queued.
                context.Exceptions.ExecuteDelete();
                context.ExecutedAlertsRecords.ExecuteDelete();
                foreach (Symbol symbol in drawingsSymbols)
                {
                    // A symbol that was never loaded is skipped and not put back in the queue, so
                    // its request ends here.
                    if (!symbol.WasLoaded)
                        continue;

                    symbol.Drawings.SaveToDB(context);
                    symbol.VDrawings.SaveToDB(context);
                }

                foreach (Symbol symbol in levelsSymbols)
                {
                    if (!symbol.WasLoaded)
                        continue;

                    // Collects the action returned for each symbol into one multicast delegate.
                    // Adding to a null delegate is allowed, and the combined action runs only
                    // after a successful commit.
                    afterSaveAction += TradingCore.BraroroLK.CloudConfig.PrepareLocalLevelDeletions(symbol);
                    symbol.PriceLevels.SaveToDB(context);
                }

                Notifier.TableNotifier.SaveExceptionsSourceToDB(context);
                SaveExecutedAlertsHistorySourceToDB(context);
                context.SaveChanges();
                tx.Commit();
                saved = true;
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.DBSavingExchangeConnectionsError, ex);
                DBUtility.Rollback(tx, DBUtility.RollbackType.ExchangeStorage);

                // Puts the drained symbols back by their hash codes before rethrowing, so a later
                // flush can try them again.
                if (throwOnError)
                {
                    foreach (Symbol symbol in drawingsSymbols)
                    {
                        _savingDrawingsMap.TryAdd(symbol.GetHashCode(), symbol);
                    }

                    foreach (Symbol symbol in levelsSymbols)
                    {
                        _savingLevelsMap.TryAdd(symbol.GetHashCode(), symbol);
                    }

                    throw;
                }
            }
            finally
            {
                tx?.Dispose();
                // Closes the connection explicitly if it is still open, then disposes the context.
                // The order is the same on success and on failure.
                if (context?.Database.GetDbConnection().State is ConnectionState.Open)
                {
                    context?.Database.CloseConnection();
                }
                context?.Dispose();
            }
        }

        // The follow-up actions run outside _saveLock, and only when the commit went through.
        if (saved)
        {
            afterSaveAction?.Invoke();
        }
    }

    /// <summary>
    /// Sorts by ascending type priority, then by ordinal title. Example: with equal priority, "B"
    /// (code 66) comes before "a" (code 97).
    /// </summary>
    private void SortDictionary()
    {
        _sortedExchanges = new ReadOnlyCollection<IExchange>(_exchanges.Values
            .OrderBy(e => e.Type.GetPriority())
            .ThenBy(e => e.Title, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>
    /// Replaces all three sets with distinct OwnerID values queried from their tables.
    /// </summary>
    private void LoadOwnerIdsFromDB(ExchangeDBContext context)
    {
        this.PriceLevelOwnerIds = [.. context.DOMPriceLevels.Select(x => x.OwnerID).Distinct()];
        this.DrawingOwnerIds = [.. context.ChartDrawingObjects.Select(x => x.OwnerID).Distinct()];
        this.VDrawingOwnerIds = [.. context.VChartDrawingObjects.Select(x => x.OwnerID).Distinct()];
    }
}
