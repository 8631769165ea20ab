using System.Net.Http;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.TradingSystem.Braroro;

// State of the applied levels snapshot, the upload gate and the cached API client, which the
// other pieces share, and the signed-request helper they call.
internal sealed partial class BraroroCloudConfig
{
    private bool _disposed;
    private long _snapshotRevision;
    private string? _snapshotScope;
    private int _snapshotGeneration;
    private string? _clientScope;
    private (string Host, int Port, string Login, string PasswordEncrypted)? _clientProxy;
    private SnapshotUpload? _snapshotUpload;
    private static readonly TimeSpan SocketAckTimeout = TimeSpan.FromSeconds(10);

    private bool HasSnapshotLevels() => _fullSyncResult?.Levels != null;

    // The pieces send a signed request with the request id, attempt and caller last.
    private static Task<HttpResponseMessage?> SendRequestAsync(BraroroMultiEndpointApiClient client, string endpoint, string? query, string apiKey, string? secretKey,
        HttpMethod method, Dictionary<string, object>? content, bool failOn400x, BraroroSignatureVersion signatureVersion, CancellationToken cancellationToken,
        Guid? requestId, int attempt, string caller)
        => SendSignedWithDiagnosticsAsync(client, endpoint, query!, apiKey, secretKey!, method, content, failOn400x, signatureVersion, cancellationToken, caller, attempt, requestId);
}
