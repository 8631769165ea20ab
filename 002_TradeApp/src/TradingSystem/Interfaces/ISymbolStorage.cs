using System;
using System.Collections.Generic;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Provides a means to manipulate symbols.
/// </summary>
internal interface ISymbolStorage : IDisposable
{
    /// <summary>
    /// Gets a symbol with matching the hash code.
    /// </summary>
    /// <param name="hashCode">The hash code by which a symbol will be searched.</param>
    /// <returns>The symbol or <see langword="null"/> if symbol is not found.</returns>
    Symbol? this[int hashCode] { get; }

    /// <summary>
    /// Gets a symbol with matching the name and type.
    /// </summary>
    /// <param name="name">The symbol' name to search.</param>
    /// <param name="type">The type of the symbol.</param>
    /// <returns>The symbol or <see langword="null"/> if symbol is not found.</returns>
    Symbol? this[string name, SymbolType type] { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the instance was loaded.
    /// </summary>
    bool WasLoaded { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the instance was loaded by calling the
    /// <see cref="LoadFromDB(ExchangeDBContext, ExchangeType)"/>.
    /// </summary>
    bool WasLoadedFromDB { get; set; }

    /// <summary>
    /// Gets a list of symbols.
    /// </summary>
    /// <param name="onlyActive">
    /// A some exchanges have a few same symbols but with different tick size, sizes.
    /// In case of the value is <see langword="false"/> the result may contains symbol duplicates with a few tick size, sizes.
    /// </param>
    /// <returns>A list of symbols.</returns>
    List<Symbol> GetSymbols(bool onlyActive = true);

    /// <summary>
    /// Gets existing groups.
    /// </summary>
    List<string> GetGroups();

    /// <summary>
    /// Gets symbol group.
    /// </summary>
    /// <param name="groupName">The name of the group.</param>
    /// <returns>The list of symbols of specified group.</returns>
    List<Symbol> GetSymbolsGroup(string groupName);

    /// <summary>
    /// Gets symbols filtered by <paramref name="tradeStatus"/>.
    /// </summary>
    /// <param name="tradeStatus">The specified trade status a symbol should have.</param>
    /// <param name="onlyActive">
    /// A some exchanges have a few same symbols but with different tick size, sizes.
    /// In case of the value is <see langword="false"/> the result may contains symbol duplicates with a few tick size, sizes.
    /// </param>
    /// <returns>A list of symbols.</returns>
    List<Symbol> GetSymbols(TradeStatus tradeStatus, bool onlyActive = true);

    /// <summary>
    /// Gets symbols filtered by <paramref name="symbolType"/>.
    /// </summary>
    /// <param name="symbolType">The specified symbol type a symbol should have.</param>
    /// <param name="onlyActive">
    /// A some exchanges have a few same symbols but with different tick size, sizes.
    /// In case of the value is <see langword="false"/> the result may contains symbol duplicates with a few tick size, sizes.
    /// </param>
    /// <returns>A list of symbols.</returns>
    List<Symbol> GetSymbols(SymbolType symbolType, bool onlyActive = true);

    /// <summary>
    /// Gets symbols filtered by <paramref name="symbolType"/> and <paramref name="tradingStatus"/>.
    /// </summary>
    /// <param name="symbolType">The specified symbol type a symbol should have.</param>
    /// <param name="tradingStatus">The specified trade status a symbol should have.</param>
    /// <param name="onlyActive">
    /// A some exchanges have a few same symbols but with different tick size, sizes.
    /// In case of the value is <see langword="false"/> the result may contains symbol duplicates with a few tick size, sizes.
    /// </param>
    /// <returns>A list of symbols.</returns>
    List<Symbol> GetSymbols(SymbolType symbolType, TradeStatus tradingStatus, bool onlyActive = true);

    /// <summary>
    /// Adds a range of symbols to the storage.
    /// </summary>
    /// <param name="symbols">The symbols to add.</param>
    /// <param name="type">The type of the symbols to process.</param>
    /// <param name="insertMode">The insert mode type to process a storage. Affected for different symbols with 
    /// the same hash code.</param>
    void AddRange(List<Symbol> symbols, SymbolType type, SymbolsStorageInsertMode insertMode);

    /// <summary>
    /// Clears the storage.
    /// </summary>
    void Clear();

    /// <summary>
    /// Removes a symbols with same <paramref name="symbolType"/>/
    /// </summary>
    /// <param name="symbolType">A type of symbols to remove.</param>
    void RemoveByType(SymbolType symbolType);

    /// <summary>
    /// Determines whether there are no symbols.
    /// </summary>
    /// <returns><see langword="true"/> in case of no symbols, otherwise - <see langword="false"/>.</returns>
    bool Empty();

    /// <summary>
    /// Determines whether there are no symbols with specified type.
    /// </summary>
    /// <param name="symbolType">A symbol type.</param>
    /// <returns><see langword="true"/> in case of no symbols with specified type, otherwise - <see langword="false"/>.</returns>
    bool Empty(SymbolType symbolType);

    /// <summary>
    /// Fills related symbols to each existing symbol.
    /// </summary>
    void FillRelatedSymbols();

    /// <summary>
    /// Removes a symbol from the storage.
    /// </summary>
    /// <param name="symbol">The symbol to remove.</param>
    void Remove(Symbol symbol);

    /// <summary>
    /// Stores a symbols to a database.
    /// </summary>
    /// <param name="context">The exchange database context.</param>
    /// <param name="exchangeType">The exchange type to store.</param>
    void SaveToDB(ExchangeDBContext context, ExchangeType exchangeType);

    /// <summary>
    /// Loads a symbols from a database.
    /// </summary>
    /// <param name="context">The exchange database context.</param>
    /// <param name="exchangeType">The exchange type to store.</param>
    /// <returns><see langword="true"/> in case of successful loading, otherwise - <see langword="false"/>.</returns>
    bool LoadFromDB(ExchangeDBContext context, ExchangeType exchangeType);

    /// <summary>
    /// Restores symbols subscription automatically.
    /// </summary>
    void RestoreSymbolsSubscriptions();

    /// <summary>
    /// Clears all symbols' subscriptions to prevent automatically restore when exchange will be reconnected.
    /// </summary>
    /// <remarks>Should be considered as <i>counterpart</i> to
    /// <see cref="RestoreSymbolsSubscriptions"/> method.</remarks>
    void ClearSymbolsSubscriptions();

    /// <summary>
    /// Its contract is not documented here; the name suggests a hook for implementations to run
    /// before loading completes.
    /// </summary>
    void BeforeLoaded();
}
