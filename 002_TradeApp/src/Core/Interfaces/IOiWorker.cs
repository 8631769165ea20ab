/*
 * Contract for a worker bound to one symbol that runs until cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Core.Interfaces;

internal interface IOiWorker
{
	Symbol Symbol { get; }
	Task RunAsync(CancellationToken ct);
}
