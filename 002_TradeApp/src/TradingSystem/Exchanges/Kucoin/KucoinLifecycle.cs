using System;
using System.Threading;
using System.Threading.Tasks;

using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Kucoin
{
    internal sealed class KucoinLifecycle : BaseExchangeLifecycle
    {
        /// <summary>
        /// Shared by the loop and SubDispose; cancelling it cuts short the current delay and ends
        /// the loop.
        /// </summary>
        CancellationTokenSource cts;

        internal KucoinLifecycle(IExchange owner) : base(owner)
        {
            cts = new CancellationTokenSource();

            // The loop starts during construction, so no further call is needed to begin
            // reconnects.
            StartReconnectLoop();
        }

        protected override void SubDispose()
        {
            StopReconnectLoop();
        }

        private void StartReconnectLoop()
        {
            // Fire-and-forget: the returned task is discarded.
            _ = Task.Run(RunReconnectTimerAsync, cts.Token);
        }

        private void StopReconnectLoop()
        {
            cts.Cancel();
        }
        
        private async Task RunReconnectTimerAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Each cycle waits 23 hours. Cancellation during the wait throws
                    // TaskCanceledException, which breaks the loop.
                    await Task.Delay(TimeSpan.FromHours(23), cts.Token).ConfigureAwait(false); 
                    // Any other exception from the reconnect is swallowed, and the next 23-hour
                    // wait begins.
                    await Owner.ReconnectMarketDataAsync().ConfigureAwait(false);
                }
                catch (TaskCanceledException) { break; }
                catch { }
            }
        }
    }
}
