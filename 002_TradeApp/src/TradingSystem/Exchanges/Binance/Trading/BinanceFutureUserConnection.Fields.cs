using System.Threading;
using System.Threading.Tasks;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

/// <summary>
/// State the pieces of this class share under other names: each name used by a piece points at
/// the one field that holds that role.
/// </summary>
internal partial class BinanceFutureUserConnection
{
    private readonly Lock _adlRankLock = new();
    private readonly Lock _adlSchedulerLock = new();
    private CancellationTokenSource? _adlSchedulerTokenSource;
    private Task? _adlSchedulerTask;
    private int _adlRebuildMark;
    private int _adlDirectRebuildRunning;
    private volatile bool _isInitializing;
    private volatile bool _needReinitialize;

    private BinanceRestService? oW9lvPDbA00 { get => _restService; set => _restService = value; }
    private ConnectionStatus c4Jlv23owEj { get => _status; set => _status = value; }
    private bool s11lvJ7WlSA => IsActive;
    private IListenKey? L12lvYuHHL0 { get => _listenKey; set => _listenKey = value; }
    private ExchangeWebSocket? INHlvxvxO4Y => _futureUserHandler;
    private Lock sjblv86Synx => _riskTiersLock;
    private Dictionary<Symbol, SortedDictionary<decimal, BinanceFuturesRiskTier>> GislvdtuLUv => _riskTiers;
    private Dictionary<string, BinanceAdlRank> FEOlvh2rcj3 => _adlRanks;
    private Lock miblvvamsYa => _adlRankLock;
    private Lock Vc1lvM0pwGo => _adlSchedulerLock;
    private CancellationTokenSource? lBLlvueUX4E { get => _adlSchedulerTokenSource; set => _adlSchedulerTokenSource = value; }
    private Task? H18lvz84U7k { get => _adlSchedulerTask; set => _adlSchedulerTask = value; }
    private ref int OnZlh6cXMLE => ref _adlRebuildMark;
    private ref int mdnlh9Uc1vV => ref _adlDirectRebuildRunning;
    private bool isKlhRY7qN3 { get => _needReinitialize; set => _needReinitialize = value; }
    private bool lLilhl8ZrGb => _isInitializing;
}
