using System.Net.Http;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig.Socket;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Braroro;

// The pieces BraroroCloudConfig.2.cs, .3.cs and Braroro.cloud.config.cs name the state that
// BraroroCloudConfig.cs holds under their own (obfuscated) names; these join each name to it.
internal sealed partial class BraroroCloudConfig
{
    private bool _disposed;
    private long rTy9HnsKXoj;
    private string? cVx9HDdMltp;
    private int fhQ9HWmGmUy;
    private string? DvS9HjNggCB;
    private (string Host, int Port, string Login, string PasswordEncrypted)? FPk9HUWhZgf;
    private SnapshotUpload? ztF9HuYFhJn;
    private static readonly TimeSpan Drq9HXLVfNO = TimeSpan.FromSeconds(10);

    private Lock WyN9Hwi48Qd => _synchronizationGate;
    private Lock z6O9HLO15Jj => _deviceJournalsGate;
    private Lock qgM9HpN64t9 => _libraryGate;
    private ref string? lea9Hb6dpHC => ref _journalScope;
    private ref PriceLevelSyncJournal? BXE9HFV63oA => ref _journal;
    private Dictionary<string, PriceLevelSyncJournal> Emj9Hyb6CxI => _deviceJournals;
    private ref BraroroCloudConfigFullSyncResult? Dd393RiZEPh => ref _fullSyncResult;
    private ref long xBG93lZRwoh => ref _levelsRevision;
    private ref int ye19HMuN7I4 => ref _operationGeneration;
    private ref int a319HhyHfxV => ref _runtimeGeneration;
    private ref int Cnh9HYYQ75D => ref _levelSyncEnablingGeneration;
    private ref CancellationTokenSource h6g9HvnbLkO => ref _periodicSyncCancellation;
    private ref string? UKW93sSADys => ref _levelLimitScope;
    private ref int rZN93KdOmu8 => ref _levelUsage;
    private ref int Sgi93ZAkFtV => ref _levelLimit;
    private BraroroLK v0A9H4ZUrd3 => _LK;
    private Dictionary<Guid, string> bvg93HYawIs => _locallyCreatedLevels;
    private ref long? XNR9H2mnFip => ref _serverRevision;
    private ref BraroroMultiEndpointApiClient? c8M9HksqWqT => ref _client;
    private bool lV69HGiLkwo => _disposed;
    private EventHandler? YrW937v4mSp => SynchronizationStateChanged;
    private AsyncLocal<int> M4W9Hr16JDx => _pushWriteReentry;
    private ref TaskCompletionSource<bool> cc39HzCJMHf => ref appliedSignal;

    private BraroroMultiEndpointApiClient xl79HogOuDb() => _createClient();
    private string HWg9HBL3usl() => CurrentNetworkScope();
    private bool Hb290YoJR1C() => _fullSyncResult?.Levels != null;
    private bool isB90ngHn9Y(int generation, string account) => IsCurrentSession(generation, account);

    private void UK990G7AI0k(BraroroCloudConfigAction action, ExchangeType? exchangeType, BraroroPriceLevelConfig level, bool isSnapshot, bool allowLocalRestore)
        => ApplyLevel(action, exchangeType, level, isSnapshot, allowLocalRestore);

    private bool o8o90kicY4J(BraroroCloudConfigServerUpdateResponse<BraroroPriceLevelConfig> update, long revision) => CanApplyRestrictedServerPatch(update, revision);
    private void oIr9HlWGqfp(BraroroPriceLevelConfig level, BraroroCloudConfigAction action) => UpdateSnapshotLevel(level, action);
    private void Dqw90xZV5f1() => ApplyLevelTrackedCount();
    private void Sbi902ecVDd() => SignalLevelsChanged();

    private Task P4n9H0w0I6e(CancellationTokenSource cts) => SyncServerTimeAndDisposeAsync(cts);

    private static Task<HttpResponseMessage?> xc490uRi5bt(BraroroMultiEndpointApiClient client, string endpoint, string? query, string apiKey, string? secretKey,
        HttpMethod method, Dictionary<string, object>? content, bool failOn400x, BraroroSignatureVersion signatureVersion, CancellationToken cancellationToken,
        Guid? requestId, int attempt, string caller)
        => SendRequestAsync(client, endpoint, query, apiKey, secretKey, method, content, failOn400x, signatureVersion, cancellationToken, requestId, attempt, caller);

    // The pieces send a signed request with the request id, attempt and caller last.
    private static Task<HttpResponseMessage?> SendRequestAsync(BraroroMultiEndpointApiClient client, string endpoint, string? query, string apiKey, string? secretKey,
        HttpMethod method, Dictionary<string, object>? content, bool failOn400x, BraroroSignatureVersion signatureVersion, CancellationToken cancellationToken,
        Guid? requestId, int attempt, string caller)
        => SendSignedWithDiagnosticsAsync(client, endpoint, query!, apiKey, secretKey!, method, content, failOn400x, signatureVersion, cancellationToken, caller, attempt, requestId);
}
