/*
 * Keeps accounts, boards and portfolios in three dictionaries and publishes a joined, sorted
 * snapshot of portfolio rows. Replace loads a full set, each Apply overload upserts one item, and
 * Clear empties everything. Every change runs under one lock and rebuilds or resets the snapshot,
 * so readers of Accounts get either the old list or the new one. AccountsChanged is raised after
 * the lock is released. After Dispose, Replace and Apply throw while Clear returns quietly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

#nullable enable

namespace TradeApp.TradingSystem.Prop.Accounts;

internal sealed class PropAccountCatalog : IPropAccountSource, IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<int, PropAccount> _accountsById = [];
    private readonly Dictionary<int, PropBoard> _boardsById = [];
    /// <summary>
    /// Keyed by the account and board pair, so a later portfolio for the same pair replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<(int AccountId, int BoardId), PropPortfolio> _portfoliosByKey = [];
    /// <summary>
    /// Replaced whole on each change and never modified afterwards, so the getter can hand it out
    /// without copying.
    /// </summary>
    private IReadOnlyList<PropAccountPortfolio> _accounts = [];
    private bool _isDisposed;

    public event EventHandler? AccountsChanged;

    public IReadOnlyList<PropAccountPortfolio> Accounts
    {
        get
        {
            lock (_sync)
                return _accounts;
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _accountsById.Clear();
            _boardsById.Clear();
            _portfoliosByKey.Clear();
            _accounts = [];
            // Releases references to all subscribers.
            AccountsChanged = null;
        }
    }

    internal void Replace(
        IEnumerable<PropAccount> accounts,
        IEnumerable<PropBoard> boards,
        IEnumerable<PropPortfolio> portfolios)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(boards);
        ArgumentNullException.ThrowIfNull(portfolios);

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);

            _accountsById.Clear();
            _boardsById.Clear();
            _portfoliosByKey.Clear();

            // Duplicate ids keep the last item enumerated.
            foreach (var account in accounts)
                _accountsById[account.Id] = account;

            foreach (var board in boards)
                _boardsById[board.Id] = board;

            foreach (var portfolio in portfolios)
                _portfoliosByKey[(portfolio.AccountId, portfolio.BoardId)] = portfolio;

            RebuildAccountsUnsafe();
        }

        // Raised on every Replace, even when the new content equals the old.
        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void Apply(PropAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // The account appears in Accounts only once a portfolio and a board with matching ids are
        // also stored.
        MutateAndRebuild(() => _accountsById[account.Id] = account);
    }

    internal void Apply(PropBoard board)
    {
        ArgumentNullException.ThrowIfNull(board);
        MutateAndRebuild(() => _boardsById[board.Id] = board);
    }

    internal void Apply(PropPortfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        MutateAndRebuild(() => _portfoliosByKey[(portfolio.AccountId, portfolio.BoardId)] = portfolio);
    }

    internal void Clear()
    {
        var changed = false;

        lock (_sync)
        {
            // Unlike Replace and Apply, Clear on a disposed catalog returns without throwing.
            if (_isDisposed) return;

            // Computed before clearing so that clearing an already empty catalog raises no event.
            changed = _accountsById.Count != 0 || _boardsById.Count != 0 || _portfoliosByKey.Count != 0;
            _accountsById.Clear();
            _boardsById.Clear();
            _portfoliosByKey.Clear();
            _accounts = [];
        }

        if (changed)
            AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MutateAndRebuild(Action mutate)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            mutate();
            RebuildAccountsUnsafe();
        }

        AccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Caller must hold _sync. Portfolios whose account or board is missing are skipped rather than
    /// failing: a portfolio for account 5 and board 2 yields no row until board 2 arrives. Rows are
    /// ordered by AccountId, then BoardId.
    /// </summary>
    private void RebuildAccountsUnsafe()
    {
        var items = new List<PropAccountPortfolio>();

        items.AddRange(
            _portfoliosByKey.Values
                .Where(portfolio => _accountsById.ContainsKey(portfolio.AccountId) && _boardsById.ContainsKey(portfolio.BoardId))
                .Select(portfolio =>
                {
                    var account = _accountsById[portfolio.AccountId];
                    var board = _boardsById[portfolio.BoardId];

                    return new PropAccountPortfolio
                    {
                        AccountId = portfolio.AccountId,
                        BoardId = portfolio.BoardId,
                        AccountName = account.Name,
                        BoardName = board.Name,
                        Balance = portfolio.Balance,
                        Drawdown = portfolio.Drawdown,
                        BuyingPower = portfolio.BuyingPower,
                        UsedMargin = portfolio.UsedMargin,
                        FreeMargin = portfolio.FreeMargin,
                        FinRes = portfolio.FinRes
                    };
                })
                .OrderBy(static item => item.AccountId)
                .ThenBy(static item => item.BoardId));

        _accounts = items.AsReadOnly();
    }
}
