/*
 * Keeps one exchange's trading symbols in memory, keyed by each symbol's hash code, with a
 * secondary lookup from WebSocket names and a list of hashes per group name. Reads take a read
 * lock on the storage lock, and writers that touch groups take the groups lock first and the
 * storage lock second. Most readers copy the data out under the lock and filter or act on the copy
 * afterwards. Add and Remove update the maps and then raise listing, pretrading, size-change or
 * delisting events and manage listing subscriptions through the symbol's owner. Once disposed,
 * every lock helper refuses entry, so readers return empty or default results.
 */
using EnumsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Product;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
namespace TradeApp.TradingSystem.Exchanges
{
    internal class ExchangeSymbolStorage : IDisposable
    {
        /// <summary>
        /// Guards _symbols and _webSocketSymbolNameMap. Wherever both locks are taken it is entered
        /// after _groupsSync.
        /// </summary>
        private readonly ReaderWriterLockSlim _storageSync;
        /// <summary>
        /// Guards _groups. It is always entered before _storageSync, which keeps one lock order
        /// across Add, Remove and GetSymbolsGroup.
        /// </summary>
        private readonly ReaderWriterLockSlim _groupsSync;
        private readonly Dictionary<Int32, Symbol> _symbols; // <Symbol.GetHashCode(), Symbol>
        private readonly Dictionary<String, Int32> _webSocketSymbolNameMap; // <WebSocketSymbolName, Symbol.GetHashCode()>
        /// <summary>
        /// Keyed by the group name itself, compared ordinally, with the hash codes of that group's
        /// symbols as values.
        /// </summary>
        private readonly Dictionary<String, List<Int32>> _groups; // <GroupName.Hash, List<Symbol.GetHashCode()>>
        private readonly ExchangeType _exchangeType;
        /// <summary>
        /// Stored as an int so the flag can be read and written with Interlocked; 1 means true.
        /// </summary>
        private int _wasLoadedFromDB;
        /// <summary>
        /// Set to 1 once by Dispose. The TryEnter helpers check it before touching a lock.
        /// </summary>
        private int _isDisposed;
        private Boolean _wasLoaded;

        public ExchangeSymbolStorage(ExchangeType exchangeType)
        {
            _storageSync = new();
            _groupsSync = new();
            _symbols = new();
            _webSocketSymbolNameMap = new(StringComparer.Ordinal);
            _groups = new(StringComparer.Ordinal);
            _exchangeType = exchangeType;
        }

        public Boolean WasLoaded { get => _wasLoaded; set => _wasLoaded = value; }

        public Boolean WasLoadedFromDB
        {
            // CompareExchange with equal values is an atomic read that never changes the field.
            get => Interlocked.CompareExchange(ref _wasLoadedFromDB, 0, 0) == 1;
            set => Interlocked.Exchange(ref _wasLoadedFromDB, value ? 1 : 0);
        }

        /// <summary>
        /// Returns null when the symbol is absent or the storage is already disposed.
        /// </summary>
        public Symbol this[Int32 hashCode]
        {
            get
            {
                if (!TryEnterRead(_storageSync))
                {
                    return default;
                }

                try
                {
                    return _symbols.TryGetValue(hashCode, out var symbol)
                        ? symbol
                        : default;
                }
                finally
                {
                    _storageSync.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Looks up by the computed hash first. If that misses, it treats name as a WebSocket name
        /// and goes through the alternate-name map, which ignores type.
        /// </summary>
        public Symbol this[String name, SymbolType type]
        {
            get
            {
                var hashCode = Symbol.GetHashCode(name, type, _exchangeType);
                var symbol = this[hashCode];
                if (symbol is not null)
                {
                    return symbol;
                }

                // The first lookup has already released its lock, so this is a separate read
                // section, and the maps may have changed in between.
                if (!TryEnterRead(_storageSync))
                {
                    return default;
                }

                try
                {
                    if (_webSocketSymbolNameMap.TryGetValue(name, out var symbolHash))
                    {
                        return _symbols.TryGetValue(symbolHash, out var mappedSymbol)
                            ? mappedSymbol
                            : default;
                    }

                    return default;
                }
                finally
                {
                    _storageSync.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Atomic read of the dispose flag; true once Dispose has started.
        /// </summary>
        public Boolean IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) == 1;

        /// <summary>
        /// Строго-связанные инструменты могут быть использованны для арбитража.
        /// </summary>
        public static Boolean IsStrictRelated(Symbol spotSymbol, Symbol futuresSymbol)
        {
            // Timed futures never count as related, so only non-timed contracts take part in
            // arbitrage pairing.
            if (futuresSymbol.ContractType == ContractType.Timed)
            {
                return false;
            }

            if (!String.Equals(futuresSymbol.QuoteAsset, spotSymbol.QuoteAsset, StringComparison.Ordinal))
            {
                return false;
            }

            // Requires an exact ordinal match of both quote and base assets; for example, spot
            // ABC/XYZ and a perpetual ABC/XYZ match, while ABC/XYZ and ABC/QRS do not.
            return String.Equals(futuresSymbol.BaseAsset, spotSymbol.BaseAsset, StringComparison.Ordinal);
        }

        /// <summary>
        /// Просто-связанные (не обязательно по ценам) инструменты могут быть использованны только для патернов.
        /// </summary>
        public static Boolean IsRelated(Symbol spotSymbol, Symbol futuresSymbol)
        {
            if (futuresSymbol.ContractType == ContractType.Timed)
            {
                return false;
            }

            // The quote assets may differ and still pass, but only if each symbol quotes in its
            // own owner's DefaultAsset.
            var assetPairSuit = String.Equals(futuresSymbol.QuoteAsset, spotSymbol.QuoteAsset, StringComparison.Ordinal);
            if (!assetPairSuit)
            {
                var defaultAssetSuit = String.Equals(futuresSymbol.QuoteAsset, futuresSymbol.Owner.DefaultAsset, StringComparison.Ordinal) &&
                                       String.Equals(spotSymbol.QuoteAsset, spotSymbol.Owner.DefaultAsset, StringComparison.Ordinal);
                if (!defaultAssetSuit)
                {
                    return false;
                }
            }

            if (String.Equals(futuresSymbol.BaseAsset, spotSymbol.BaseAsset, StringComparison.Ordinal))
            {
                return true;
            }

            // Without a digit in the futures base asset, an unequal base can never match.
            if (!futuresSymbol.BaseAsset.HasDigit())
            {
                return false;
            }

            // The futures base is compared again after ClearDigitsAndDash, so a futures base that
            // differs from the spot base only by what that helper strips still counts as related.
            var clearedFuturesBaseAsset = futuresSymbol.BaseAsset.ClearDigitsAndDash();
            return String.Equals(spotSymbol.BaseAsset, clearedFuturesBaseAsset, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns an empty array when the storage is disposed. The result is a fresh array, so
        /// callers may keep it after the lock is released.
        /// </summary>
        public Symbol[] GetSymbols(Boolean onlyActive = true)
        {
            if (!TryEnterRead(_storageSync))
            {
                return Array.Empty<Symbol>();
            }

            try
            {
                if (onlyActive is false)
                {
                    var result = new Symbol[_symbols.Count];
                    _symbols.Values.CopyTo(result, 0);
                    return result;
                }
                else
                {
                    // Sized for every symbol and trimmed afterwards, which avoids a second pass to
                    // count active ones; for example, 5 stored with 3 active yields a 3-element
                    // array.
                    var result = new Symbol[_symbols.Count];
                    var index = 0;

                    foreach (var symbol in _symbols.Values)
                    {
                        if (symbol.IsActive)
                        {
                            result[index++] = symbol;
                        }
                    }

                    if (index == result.Length)
                    {
                        return result;
                    }

                    // Полученный массив содержит неактивные пары. Обрезаем массив до index.
                    Array.Resize(ref result, index);
                    return result;
                }
            }
            finally
            {
                _storageSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a copy of the group names. A name stays listed even after Remove has emptied its
        /// hash list.
        /// </summary>
        public List<String> GetGroups()
        {
            if (!TryEnterRead(_groupsSync))
            {
                return new();
            }

            try
            {
                return new(_groups.Keys);
            }
            finally
            {
                _groupsSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Takes both read locks in the shared order, groups then storage. If the second cannot be
        /// taken, it releases the first before returning an empty list.
        /// </summary>
        public List<Symbol> GetSymbolsGroup(String groupName)
        {
            if (!TryEnterRead(_groupsSync))
            {
                return new();
            }

            if (!TryEnterRead(_storageSync))
            {
                _groupsSync.ExitReadLock();
                return new();
            }

            try
            {
                var result = new List<Symbol>();
                if (!_groups.TryGetValue(groupName, out var symbolHashes))
                {
                    return result;
                }

                foreach (var symbolHash in symbolHashes)
                {
                    // A hash can remain in a group after its symbol is gone, so symbol may be null
                    // here. Only Perpetual (not Timed) contracts are returned.
                    _symbols.TryGetValue(symbolHash, out var symbol);
                    if (symbol?.ContractType == ContractType.Perpetual)
                    {
                        result.Add(symbol);
                    }
                }

                return result;
            }
            finally
            {
                _groupsSync.ExitReadLock();
                _storageSync.ExitReadLock();
            }
        }

        /// <summary>
        /// These filters work on an unlocked snapshot from GetSymbolsInternal. Symbols added or
        /// removed after the copy is taken are not reflected in the result.
        /// </summary>
        public List<Symbol> GetSymbols(TradeStatus tradeStatus, Boolean onlyActive = true)
        {
            var symbols = GetSymbolsInternal();
            var result = new List<Symbol>(symbols.Count);
            foreach (var s in symbols)
            {
                if (s.Status != tradeStatus)
                {
                    continue;
                }

                if (onlyActive && !s.IsActive)
                {
                    continue;
                }

                result.Add(s);
            }

            return result;
        }

        /// <summary>
        /// Filters by symbol type. Inactive symbols are skipped unless onlyActive is false.
        /// </summary>
        public List<Symbol> GetSymbols(SymbolType symbolType, Boolean onlyActive = true)
        {
            var symbols = GetSymbolsInternal();
            var result = new List<Symbol>(symbols.Count);
            foreach (var s in symbols)
            {
                if (s.Type != symbolType)
                {
                    continue;
                }

                if (onlyActive && !s.IsActive)
                {
                    continue;
                }

                result.Add(s);
            }

            return result;
        }

        /// <summary>
        /// A symbol must match both type and status, and also be active when onlyActive is true.
        /// </summary>
        public List<Symbol> GetSymbols(SymbolType symbolType, TradeStatus tradingStatus, Boolean onlyActive = true)
        {
            var symbols = GetSymbolsInternal();
            var result = new List<Symbol>(symbols.Count);
            foreach (var s in symbols)
            {
                if (s.Type != symbolType)
                {
                    continue;
                }

                if (s.Status != tradingStatus)
                {
                    continue;
                }

                if (onlyActive && !s.IsActive)
                {
                    continue;
                }

                result.Add(s);
            }

            return result;
        }

        /// <summary>
        /// Symbols missing from the new array are removed only in Snapshot mode, and only when
        /// the stored count of this type exceeds the incoming count. Except relies on Symbol
        /// equality.
        /// </summary>
        public void AddRange(Symbol[] symbols, SymbolType type, SymbolsStorageInsertMode insertMode)
        {
            // An empty batch is ignored entirely, so a Snapshot with no symbols never clears the
            // stored ones.
            if (symbols.Length == 0 || IsDisposed)
            {
                return;
            }

            // Inactive symbols are included so that a snapshot can remove them too.
            var oldSymbols = GetSymbols(type, onlyActive: false);
            // Removal depends on counts rather than on set difference alone: with 10 stored
            // futures and 8 incoming, stored ones not in the batch are removed, but with 8 stored
            // and 8 different incoming ones nothing is removed.
            if (insertMode == SymbolsStorageInsertMode.Snapshot
                && (oldSymbols.Count > symbols.Length))
            {
                var unused = oldSymbols.Except(symbols);
                foreach (var symbol in unused)
                {
                    Remove(symbol);
                }
            }

            foreach (var s in symbols)
            {
                // Each Add either updates the existing symbol with the same hash or inserts a new
                // one. Only AddSingle mode marks inserts as listings, which triggers
                // related-symbol linking.
                Add(s, isListing: insertMode == SymbolsStorageInsertMode.AddSingle);
            }
        }

        /// <summary>
        /// Goes through Remove for each symbol, so every removed symbol is also unsubscribed when
        /// trading, disposed and reported as delisted.
        /// </summary>
        public void RemoveByType(SymbolType symbolType)
        {
            var removed = GetSymbols(symbolType, onlyActive: false);
            removed.ForEach(Remove);
        }

        /// <summary>
        /// Reports true when the lock cannot be taken, so a disposed storage looks empty.
        /// </summary>
        public Boolean Empty()
        {
            if (!TryEnterRead(_storageSync))
            {
                return true;
            }

            try
            {
                return _symbols.Count == 0;
            }
            finally
            {
                _storageSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Works on a snapshot and stops at the first symbol of the requested type. Inactive
        /// symbols count as present.
        /// </summary>
        public Boolean Empty(SymbolType symbolType)
        {
            var symbols = GetSymbolsInternal();
            foreach (var symbol in symbols)
            {
                if (symbol.Type == symbolType)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Links each active spot to the first active related future found, in both directions.
        /// Because a future can match several spots, the last spot linked to it ends up as its
        /// back-reference.
        /// </summary>
        public void FillRelatedSymbols()
        {
            // Only active symbols are considered, because these calls use the default onlyActive
            // value.
            var spots = GetSymbols(SymbolType.Spot);
            var futures = GetSymbols(SymbolType.Future);
            var exceptions = TradingCore.ExchangeStorage[_exchangeType].RelatedSymbolsExceptions;
            foreach (var spot in spots)
            {
                foreach (var futr in futures)
                {
                    if (IsRelated(spot, futr))
                    {
                        spot.RelatedSymbol = futr;
                        futr.RelatedSymbol = spot;
                        break;
                    }
                }
            }

            //синхронизация без учета типа контракта
            foreach (var se in exceptions)
            {
                // Exception pairs are looked up by name through the indexer, so WebSocket names
                // also resolve. Either side may be null.
                var spotSymbol = this[se.SpotName, SymbolType.Spot];
                var futuresSymbol = this[se.FuturesName, SymbolType.Future];
                if (spotSymbol is not null)
                {
                    // The previous partner's back-link is cleared first, so no third symbol keeps
                    // pointing at a symbol that has been re-paired.
                    if (spotSymbol.RelatedSymbol is not null)
                    {
                        spotSymbol.RelatedSymbol.RelatedSymbol = null;
                    }

                    // If the futures side was not found, the spot's link becomes null rather than
                    // keeping the automatic pairing.
                    spotSymbol.RelatedSymbol = futuresSymbol;
                }

                if (futuresSymbol is not null)
                {
                    if (futuresSymbol.RelatedSymbol is not null)
                    {
                        futuresSymbol.RelatedSymbol.RelatedSymbol = null;
                    }

                    futuresSymbol.RelatedSymbol = spotSymbol;
                }
            }
        }

        /// <summary>
        /// Copies the symbols under a read lock and disposes them outside it, so no symbol's
        /// Dispose runs while the lock is held. The dictionary is then emptied under a write lock.
        /// </summary>
        public void Clear()
        {
            if (!TryEnterRead(_storageSync))
            {
                return;
            }

            List<Symbol> symbols;
            try
            {
                symbols = _symbols.Values.ToList();
            }
            finally
            {
                _storageSync.ExitReadLock();
            }

            foreach (var symbol in symbols)
            {
                symbol.Dispose();
            }

            // Fails only if the storage was disposed meanwhile, in which case Dispose has already
            // emptied and disposed everything.
            if (!TryEnterWrite(_storageSync))
            {
                return;
            }

            try
            {
                _symbols.Clear();
            }
            finally
            {
                _storageSync.ExitWriteLock();
            }
        }

        /// <returns>true, если всторадже есть инструменты</returns>
        public Boolean LoadFromDB(ExchangeDBContext context, ExchangeType exchangeType)
        {
            // Inactive symbols are included, and any symbol already marked as loaded is skipped,
            // so repeated calls do not reload it.
            var symbols = GetSymbols(onlyActive: false);
            foreach (var symbol in symbols)
            {
                if (!symbol.WasLoaded)
                {
                    symbol.LoadFromDB(context);
                }
            }
            // The levels snapshot is applied once per call, and only when symbols exist and the
            // product context is crypto.
            if (symbols.Length > 0 && ProductContext.Current.IsCrypto)
            {
                TradingCore.BraroroLK.ApplyCloudConfigSnapshot(BraroroCloudConfigSectionType.LEVELS, exchangeType);
            }

            return symbols.Length > 0;
        }

        /// <summary>
        /// Only active symbols that were loaded get their subscriptions back.
        /// </summary>
        public void RestoreSymbolsSubscriptions()
        {
            var symbols = GetSymbols(onlyActive: true);
            foreach (var symbol in symbols)
            {
                if (!symbol.WasLoaded)
                    continue;

                symbol.RestoreSubscriptions();
            }
        }

        /// <summary>
        /// Unlike the restore method, this also covers inactive symbols, as long as they were
        /// loaded.
        /// </summary>
        public void ClearSymbolsSubscriptions()
        {
            var symbols = GetSymbols(onlyActive: false);
            foreach (var symbol in symbols)
            {
                if (!symbol.WasLoaded)
                    continue;

                symbol.PriceLevels.Unsubscribe();
                symbol.Drawings.Unsubscribe();
            }
        }

        public void Dispose()
        {
            // Exchange makes only the first caller proceed. Later or concurrent calls return at
            // once.
            if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
            {
                return;
            }

            List<Symbol> symbols;
            // Enters the lock directly because the dispose flag is already set, so TryEnterWrite
            // would refuse.
            _storageSync.EnterWriteLock();
            try
            {
                symbols = _symbols.Values.ToList();
                _symbols.Clear();
            }
            finally
            {
                _storageSync.ExitWriteLock();
            }

            // Symbols are disposed after the write lock is released, and the locks are disposed
            // last. Any thread then waiting on a lock gets ObjectDisposedException, which the
            // TryEnter helpers turn into false.
            foreach (var symbol in symbols)
            {
                symbol.Dispose();
            }

            _storageSync.Dispose();
            _groupsSync.Dispose();
        }

        /// <summary>
        /// Takes the groups write lock and then the storage write lock, in the same order as Add,
        /// so the two cannot wait on each other. If either lock is refused, the symbol is left
        /// untouched and not disposed.
        /// </summary>
        public void Remove(Symbol symbol)
        {
            if (!TryEnterWrite(_groupsSync))
            {
                return;
            }

            if (!TryEnterWrite(_storageSync))
            {
                _groupsSync.ExitWriteLock();
                return;
            }

            try
            {
                // The hash comes from the symbol itself, so the instance passed in must hash the
                // same way as the one stored.
                var hash = symbol.GetHashCode();
                _symbols.Remove(hash);
                if (symbol.GroupName is not null && _groups.TryGetValue(symbol.GroupName, out var symbolsHash))
                {
                    symbolsHash.Remove(hash);
                }
            }
            finally
            {
                _groupsSync.ExitWriteLock();
                _storageSync.ExitWriteLock();
            }

            // Unsubscribing, disposal and the delisting event all happen after both locks are
            // released, so handlers can read the storage again.
            if (symbol.Status == TradeStatus.Trading)
            {
                symbol.Owner.UnsubscribeListing(symbol);
            }

            symbol.Dispose();
            TradingCore.SymbolsManager.RaiseDelisting(symbol);
        }

        public virtual void BeforeLoaded()
        {
        }

        /// <summary>
        /// Enters both locks as upgradeable reads. Other readers can continue while it checks
        /// whether the hash exists, and it upgrades to write locks only when it has to insert.
        /// </summary>
        private void Add(Symbol symbol, Boolean isListing)
        {
            var hash = symbol.GetHashCode();
            if (!TryEnterUpgradeableRead(_groupsSync))
            {
                return;
            }

            if (!TryEnterUpgradeableRead(_storageSync))
            {
                _groupsSync.ExitUpgradeableReadLock();
                return;
            }

            try
            {
                if (_symbols.TryGetValue(hash, out var oldSymbol))
                {
                    // A PreTrading symbol that arrives again as Trading is reported as a listing
                    // of the stored instance.
                    var needListingAsChanged = oldSymbol.Status == TradeStatus.PreTrading
                                            && symbol.Status == TradeStatus.Trading;
                    // The old and new step and tick sizes are captured before Map runs, so the
                    // event compares the sizes as they were before mapping.
                    var sizeChangedEventArgs = new SymbolSizesChangedEventArgs(symbol, oldSymbol.StepSize, symbol.StepSize, oldSymbol.TickSize, symbol.TickSize);
                    // Notifications are shown only for trading symbols, not for GateIo, and only
                    // when at least one user connection to the exchange is Connected.
                    var isNeedShowStepChangedNotification = symbol.Status == TradeStatus.Trading
                                                         && symbol.Exchange != ExchangeType.GateIo
                                                         && TradingCore.ExchangeStorage[symbol.Exchange].UserConnections.Any(x => x.Status == ExchangeStatus.Connected);
                    var isNeedShowTickChangedNotification = symbol.Status == TradeStatus.Trading
                                                         && symbol.Exchange != ExchangeType.GateIo
                                                         && TradingCore.ExchangeStorage[symbol.Exchange].UserConnections.Any(x => x.Status == ExchangeStatus.Connected);
                    // The stored instance stays in the dictionary. Events after this point refer
                    // either to oldSymbol or to the incoming symbol, as each call shows.
                    symbol.Map(oldSymbol);
                    if (needListingAsChanged)
                    {
                        TradingCore.SymbolsManager.RaiseListing(oldSymbol);
                    }

                    // At most one size event is raised. A step change always raises one, which
                    // also carries any tick change, while a tick-only change is not raised for
                    // Hyperliquid.
                    if (sizeChangedEventArgs.IsStepChanged)
                    {
                        TradingCore.SymbolsManager.RaiseSizesChanged(sizeChangedEventArgs);
                    }
                    else if (sizeChangedEventArgs.IsTickChanged && symbol.Exchange != ExchangeType.Hyperliquid)
                    {
                        TradingCore.SymbolsManager.RaiseSizesChanged(sizeChangedEventArgs);
                    }

                    if (sizeChangedEventArgs.IsStepChanged)
                    {
                        // Trailing zeros are trimmed only when a decimal separator is present;
                        // with '.' as the separator, 0.0100 becomes 0.01 and 1.000 becomes 1,
                        // while 100 stays 100 instead of losing its zeros.
                        var step = symbol.StepSize.ToString(CultureInfoUtility.DefaultCultureInfo);
                        if (step.Contains(NumericUtility.DecimalSeparator, StringComparison.Ordinal))
                        {
                            step = step.TrimEnd('0').TrimEnd(NumericUtility.DecimalSeparator);
                        }

                        if (isNeedShowStepChangedNotification)
                        {
                            ProgramCore.LogManager.Logging(AppNotification.SymbolStepSizeChanged, new Object[] { symbol.Title, step }, null);
                        }

                        if (isNeedShowStepChangedNotification)
                        {
                            var settings = new NotificationSettings(Core.Enums.NotificationType.Table);
                            var exSettings = settings.WithExchange(symbol.Exchange);
                            ProgramCore.Notifier.Publish(AppNotification.SymbolStepSizeChanged, exSettings, symbol.Title, step);
                        }
                    }

                    if (sizeChangedEventArgs.IsTickChanged)
                    {
                        // Uses the same trimming as the step size, with the same rule for when a
                        // decimal separator is present.
                        var tick = symbol.TickSize.ToString(CultureInfoUtility.DefaultCultureInfo);
                        if (tick.Contains(NumericUtility.DecimalSeparator, StringComparison.Ordinal))
                        {
                            tick = tick.TrimEnd('0').TrimEnd(NumericUtility.DecimalSeparator);
                        }

                        if (isNeedShowTickChangedNotification)
                        {
                            ProgramCore.LogManager.Logging(AppNotification.SymbolTickSizeChanged, new Object[] { symbol.Title, tick }, null);
                        }

                        if (isNeedShowTickChangedNotification)
                        {
                            var settings = new NotificationSettings(Core.Enums.NotificationType.Table);
                            var exSettings = settings.WithExchange(symbol.Exchange);
                            ProgramCore.Notifier.Publish(AppNotification.SymbolTickSizeChanged, exSettings, symbol.Title, tick);
                        }
                    }
                }
                else
                {
                    // A return here still passes through the outer finally, which releases both
                    // upgradeable locks.
                    if (!TryEnterWrite(_groupsSync))
                    {
                        return;
                    }

                    if (!TryEnterWrite(_storageSync))
                    {
                        _groupsSync.ExitWriteLock();
                        return;
                    }

                    try
                    {
                        // TryAdd does nothing if the hash is already present, so an existing entry
                        // is never replaced here.
                        _symbols.TryAdd(hash, symbol);

                        // The alternate map is filled only when the WebSocket name is set and
                        // differs from Name. A later symbol with the same WebSocket name takes
                        // over the entry.
                        if (!String.IsNullOrWhiteSpace(symbol.WebSocketName) &&
                            !String.Equals(symbol.WebSocketName, symbol.Name, StringComparison.Ordinal))
                        {
                            _webSocketSymbolNameMap[symbol.WebSocketName] = hash;
                        }

                        var groupName = symbol.GroupName;
                        if (!String.IsNullOrWhiteSpace(groupName))
                        {
                            // Group lists are created the first time a group name is seen.
                            if (!_groups.TryGetValue(groupName, out var symbolHashes))
                            {
                                symbolHashes = new();
                                _groups.Add(groupName, symbolHashes);
                            }

                            symbolHashes.Add(hash);
                        }
                    }
                    finally
                    {
                        _groupsSync.ExitWriteLock();
                        _storageSync.ExitWriteLock();
                    }

                    // These steps run after the write locks are released, but still inside the
                    // upgradeable section.
                    var isPreTrading = symbol.Status == TradeStatus.PreTrading;
                    if (isPreTrading)
                    {
                        TradingCore.SymbolsManager.RaisePretrading(symbol);
                    }

                    if (isPreTrading || isListing)
                    {
                        symbol.RefreshForListing();
                        // The link is set in both directions, and any earlier link held by the
                        // related symbol is replaced. A null result clears the new symbol's link.
                        var related = GetRelatedSymbol(symbol);
                        symbol.RelatedSymbol = related;
                        if (related != null)
                        {
                            related.RelatedSymbol = symbol;
                        }
                    }
                }

            }
            finally
            {
                _groupsSync.ExitUpgradeableReadLock();
                _storageSync.ExitUpgradeableReadLock();
            }

            // Subscribing happens outside all locks, and only when the symbol is about to trade (the
            // listing socket waits for its first trade) and its owner connection is Connected.
            if (symbol.Status == TradeStatus.PreTrading && symbol.Owner.Status == ConnectionStatus.Connected)
            {
                symbol.Owner.SubscribeListing(new List<Symbol> { symbol });
            }

        }

        /// <summary>
        /// Returns the first active symbol of the opposite type that IsRelated accepts, with the
        /// arguments arranged as spot and futures. Any type other than Future is treated as the
        /// spot side.
        /// </summary>
        private Symbol GetRelatedSymbol(Symbol symbol)
        {
            var relatedType = symbol.Type == SymbolType.Future
                                   ? SymbolType.Spot
                                   : SymbolType.Future;
            var otherSymbols = GetSymbols(relatedType);

            var isSpot = symbol.Type == SymbolType.Spot;
            foreach (var otherSymbol in otherSymbols)
            {
                var spot = isSpot ? symbol : otherSymbol;
                var futr = isSpot ? otherSymbol : symbol;
                if (IsRelated(spot, futr))
                {
                    return otherSymbol;
                }
            }

            return default;
        }

        /// <summary>
        /// Returns a copy of all stored symbols, so callers can iterate without holding the lock.
        /// Returns an empty list when the storage is disposed.
        /// </summary>
        private List<Symbol> GetSymbolsInternal()
        {
            if (!TryEnterRead(_storageSync))
            {
                return new();
            }

            try
            {
                return _symbols.Values.ToList();
            }
            finally
            {
                _storageSync.ExitReadLock();
            }
        }

        /// <summary>
        /// The flag check skips the lock once disposal has started. The catch covers the window in
        /// which Dispose frees the lock after the check has passed.
        /// </summary>
        private Boolean TryEnterRead(ReaderWriterLockSlim lockManager)
        {
            if (IsDisposed)
            {
                return false;
            }

            try
            {
                lockManager.EnterReadLock();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Same contract as TryEnterRead for write access; false means the caller must skip its
        /// work.
        /// </summary>
        private Boolean TryEnterWrite(ReaderWriterLockSlim lockManager)
        {
            if (IsDisposed)
            {
                return false;
            }

            try
            {
                lockManager.EnterWriteLock();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Same contract for upgradeable access. Add relies on it so that it can later upgrade to a
        /// write lock on the same thread.
        /// </summary>
        private Boolean TryEnterUpgradeableRead(ReaderWriterLockSlim lockManager)
        {
            if (IsDisposed)
            {
                return false;
            }

            try
            {
                lockManager.EnterUpgradeableReadLock();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
