/*
 * Loads the futures account into the owner's account. For this symbol type it clears the account,
 * fetches the accounts, positions and open orders through RequestAsync, and applies them as one
 * snapshot. A RestartInitializeException repeats the whole sequence, and an InitializeException
 * makes it return false. The isInitializing flag stays set for the whole attempt. A deferred start
 * waits briefly and then refreshes state, and ReleaseLeverageInfo drops per-symbol leverage data
 * once the symbol's reference count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading
{
    internal sealed partial class BitgetFutureUserConnection : BitgetBaseUserConnection
    {
        protected override async Task<bool> InitializeAccountAsync(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                this.isInitializing = true;
                do
                {
                    // The flag is reset on each pass, so the loop repeats only when this pass's
                    // catch sets it again.
                    this.restartRequested = false;
                    // Clearing before every attempt stops a retried pass from appending onto data
                    // left by an interrupted one.
                    this.Owner.Account.ClearAccount(this.SymbolType);

                    try
                    {
                        // The three requests run one after another, and nothing is applied until
                        // all three lists are in hand.
                        List<BitgetFuturesAccount?>? accounts = await this.RequestAsync(this.GetAccountsAsync, cancellationTokenSource).ConfigureAwait(false);

                        List<BitgetPosition?>? positions = await this.RequestAsync(this.GetPositionsAsync, cancellationTokenSource).ConfigureAwait(false);

                        List<BitgetFuturesOrder?>? openOrders = await this.RequestAsync(this.GetOpenOrdersAsync, cancellationTokenSource).ConfigureAwait(false);

                        await this.ApplyAccountSnapshotAsync(accounts, positions, openOrders, cancellationTokenSource).ConfigureAwait(false);
                    }
                    catch (RestartInitializeException)
                    {
                        this.restartRequested = true;
                    }
                }
                while (this.restartRequested);
                return true;
            }
            catch (InitializeException)
            {
                // An InitializeException, including one raised when a position's info fails to
                // load, ends initialization without a retry.
                return false;
            }
            finally
            {
                this.isInitializing = false;
            }
        }

        protected override async Task OnDeferredStartAsync(CancellationToken token)
        {
            try
            {
                // Cancellation during this delay shows up as TaskCanceledException and is
                // swallowed silently. Other exceptions are logged and not rethrown.
                await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
                await this.RefreshAccountStateAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            }
        }

        private async Task ApplyAccountSnapshotAsync(
            List<BitgetFuturesAccount?>? accounts,
            List<BitgetPosition?>? positions,
            List<BitgetFuturesOrder?>? openOrders,
            CancellationTokenSource cancellationTokenSource)
        {
            this.Owner.Account.Append(accounts.Select(BitgetAccountMapper.ToAsset));
            // ADL ranks are fetched only when there is at least one position. Otherwise a null
            // list goes to ToAdlRankMap.
            List<BitgetPositionAdlRank?>? adlList = null;
            if (positions.Count > 0)
            {
                adlList = await this.GetAdlRanksAsync(cancellationTokenSource).ConfigureAwait(false);
            }
            Dictionary<string?, BitgetPositionAdlRank?>? adlRank = BitgetFutureUserConnection.ToAdlRankMap(adlList);

            List<Position> list = new();
            foreach (var item in positions)
            {
                Symbol? symbol = this.Exchange.SymbolStorage[item.Symbol, global::Braroro.Enums.SymbolType.Future];
                // Positions whose symbol is not found in future symbol storage, or that the mapper
                // turns into null, are skipped without error.
                if (symbol is null) continue;
                Position? position = BitgetOrderMapper.ToPosition(item, symbol);

                if (position is null)
                    continue;

                var judgement = await this.LoadPositionInfoAsync(position, cancellationTokenSource).ConfigureAwait(false);
                // One failed info load aborts the whole snapshot. Accounts already appended
                // remain, but none of the collected positions do.
                if (!judgement)
                    throw new InitializeException();

                position.AdlRiskLevel = BitgetFutureUserConnection.GetAdlRiskLevel(adlRank, position);

                this.UpdateAccountState();
                list.Add(position);
            }

            // Positions are appended as a batch only after every one has loaded its info
            // successfully.
            this.Owner.Account.Append(list);

            foreach (var item in openOrders)
            {
                var order = BitgetOrderMapper.ToOrder(item, this.Exchange);
                if (order is null) continue;

                // Each order is stamped with the owning connection's ID before it is appended.
                order.ExchangeConnectionID = this.Owner.ID;
                this.Owner.Account.Append(order);
            }

            this.UpdateAccountState();
        }

        private void ReleaseLeverageInfo(Symbol symbol)
        {
            // AddOrUpdate decrements a tracked symbol's count, but inserts an untracked one at 0.
            // For example, a count of 1 drops to 0, so the symbol is removed and its leverage info
            // cleared. An unknown symbol is inserted at 0 and then cleared right away.
            this.symbolReferenceCounts.AddOrUpdate(symbol, 0, (_, count) => count - 1);

            if (this.symbolReferenceCounts.TryGetValue(symbol, out int count) && count <= 0)
            {
                this.symbolReferenceCounts.TryRemove(symbol, out int field);
                this.Owner.Account.ClearLeveragesInfo(symbol);
            }
        }
    }
}
