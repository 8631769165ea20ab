using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Stores the account-level state received from the Prop stream.
/// </summary>
internal sealed class PropBraroroExchangeAccount : ExchangeAccount
{
    /// <summary>
    /// Keeps the latest account projections by account identifier.
    /// </summary>
    private readonly ConcurrentDictionary<int, PropBraroroAccount> accounts;

    /// <summary>
    /// Keeps the latest board projections by board identifier.
    /// </summary>
    private readonly ConcurrentDictionary<int, PropBraroroBoard> boards;

    /// <summary>
    /// Keeps the latest portfolio projections by account and board.
    /// </summary>
    private readonly ConcurrentDictionary<(int AccountId, int BoardId), PropBraroroPortfolio> portfolios;

    /// <summary>
    /// Initializes a new account-state container.
    /// </summary>
    public PropBraroroExchangeAccount(IExchangeUserConnection owner) : base(owner)
    {
        // Concurrent dictionaries let stream handlers write snapshots while readers enumerate or
        // query them.
        accounts = new ConcurrentDictionary<int, PropBraroroAccount>();
        boards = new ConcurrentDictionary<int, PropBraroroBoard>();
        portfolios = new ConcurrentDictionary<(int AccountId, int BoardId), PropBraroroPortfolio>();
    }

    /// <summary>
    /// Returns all known account snapshots.
    /// </summary>
    public List<PropBraroroAccount> GetAccounts()
    {
        // Returns a copied list, so callers can enumerate it while updates keep arriving.
        return accounts.Values.ToList();
    }

    /// <summary>
    /// Returns one account snapshot by its identifier.
    /// </summary>
    public PropBraroroAccount? GetAccount(int accountId)
    {
        return accounts.TryGetValue(accountId, out var account) ? account : null;
    }

    /// <summary>
    /// Returns all known board snapshots.
    /// </summary>
    public List<PropBraroroBoard> GetBoards()
    {
        return boards.Values.ToList();
    }

    /// <summary>
    /// Returns one board snapshot by its identifier.
    /// </summary>
    public PropBraroroBoard? GetBoard(int boardId)
    {
        return boards.TryGetValue(boardId, out var board) ? board : null;
    }

    /// <summary>
    /// Returns all known portfolio snapshots.
    /// </summary>
    public List<PropBraroroPortfolio> GetPortfolios()
    {
        return portfolios.Values.ToList();
    }

    /// <summary>
    /// Returns one portfolio snapshot by account and board identifiers.
    /// </summary>
    public PropBraroroPortfolio? GetPortfolio(int accountId, int boardId)
    {
        // Portfolios are keyed by the account and board pair, since one account can hold a
        // portfolio per board.
        return portfolios.TryGetValue((accountId, boardId), out var portfolio) ? portfolio : null;
    }

    /// <summary>
    /// A deal the trading server closed, with the server's result, as the Deals table lists it.
    /// </summary>
    public void Append(Deal deal) => AddDeal(deal, null, false);

    /// <summary>The trading server's deals (Append) are the account's; a closed position adds none.</summary>
    private protected override bool DealsFromServer => true;

    /// <summary>
    /// Clears all stored state for one symbol type.
    /// </summary>
    public override void ClearAccount(SymbolType symbolType)
    {
        // Only the base state is cleared; accounts, boards and portfolios held here stay in place.
        base.ClearAccount(symbolType);
    }

    /// <summary>
    /// Stores or replaces an account snapshot.
    /// </summary>
    public void Append(PropBraroroAccount account)
    {
        // The last snapshot for an Id wins; a repeated Id replaces the earlier entry and is never
        // merged.
        accounts[account.Id] = account;
    }

    /// <summary>
    /// Stores or replaces a board snapshot.
    /// </summary>
    public void Append(PropBraroroBoard board)
    {
        boards[board.Id] = board;
    }

    /// <summary>
    /// Stores or replaces a portfolio snapshot.
    /// </summary>
    public void Append(PropBraroroPortfolio portfolio)
    {
        portfolios[(portfolio.AccountId, portfolio.BoardId)] = portfolio;
        // Listeners are notified after the store, so a listener that reads GetPortfolio sees the
        // new snapshot.
        TradeApp.Core.ProgramCore.BusService.SendMessage(this, typeof(IPropBraroroPortfolioListener), portfolio);
    }
}
