/*
 * Polls open interest for one symbol from its Aster futures market data provider, once at start
 * and then every 15 seconds until cancelled. Each usable reading, with its USDT value, goes to the
 * callback given at construction. RunAsync drives the loop and LogOnceAsync does each read; the
 * symbol and callback never change.
 */
namespace TradeApp.TradingSystem.Braroro.OpenInterest
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using TradeApp.Core.Interfaces;
    using TradeApp.Models.TradingSystem;
    using TradeApp.TradingSystem.Exchanges.Aster.MarketData;

    /// <summary>
    /// Производный воркер для Aster: опрашивает REST open interest по current symbol.
    /// </summary>
    internal sealed class AsterOiWorker : IOiWorker
    {
        private readonly Symbol _symbol;
        private readonly Action<OpenInterestData> _onData;

        public AsterOiWorker(Symbol symbol, Action<OpenInterestData> onData)
        {
            this._symbol = symbol;
            this._onData = onData;
        }

        public Symbol Symbol => this._symbol;

        /// <summary>
        /// Запускает цикл запросов OI до отмены.
        /// </summary>
        public async Task RunAsync(CancellationToken ct)
        {
            await this.LogOnceAsync(ct).ConfigureAwait(false);

            // The first read runs before the timer exists, so the first tick comes 15 seconds
            // later. PeriodicTimer does not queue missed ticks, so a slow read is followed by at
            // most one immediate tick.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await this.LogOnceAsync(ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Выполняет одно чтение и передаёт результат подписчику.
        /// </summary>
        private async Task LogOnceAsync(CancellationToken ct)
        {
            try
            {
                // A symbol owned by any other provider yields nothing on every tick, and raises no
                // error.
                if (this._symbol.Owner is not AsterFuturesMarketDataProvider provider)
                {
                    return;
                }

                // CancellationToken.None lets a request already in flight finish after ct is
                // cancelled; the loop stops at the next timer wait.
                var oi = await provider.RequestOpenInterestAsync(this._symbol, CancellationToken.None).ConfigureAwait(false);
                if (oi is null || oi.OpenInterest <= 0m || oi.Time is null)
                {
                    return;
                }

                var usdt = OpenInterestData.GetUsdtByPrice(this._symbol, oi.OpenInterest);
                this._onData(new OpenInterestData(this._symbol, oi.OpenInterest, usdt, oi.Time.Value));
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Ошибки сети не должны завершать polling; следующий тик попробует снова.
            }
        }
    }
}
