/*
 * Signs Aster REST requests with wallet-based authentication and sends them through the base
 * class's SendAsync. The user, signer, chain, nonce, timestamp and recvWindow fields are added to
 * a copy of the query, the encoded query string is signed, and the signature is appended as the
 * last parameter. Nonces come from a counter shared by all instances under a static lock, so
 * concurrent calls get strictly increasing values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using Braroro.Enums;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Aster;

/// <summary>
/// Aster REST service using wallet-based authentication.
/// Uses user/signer/nonce/timestamp/recvWindow parameters + signature.
/// </summary>
internal sealed class AsterWalletRestService : AsterBaseRestService
{
    /// <summary>
    /// Static, so every instance draws nonces from the same sequence.
    /// </summary>
    private static readonly Lock LockObj = new();
    private static long _lastNonce;
    
    private readonly ISignatureService _signatureService;
    private readonly string _walletAddress;
    private readonly string _agentAddress;

    public AsterWalletRestService(
        HttpClient httpClient,
        string walletAddress,
        string agentAddress,
        SymbolType symbolType,
        ISignatureService signatureService,
        bool useProxy)
    {
        _walletAddress = string.Empty;
        _agentAddress = string.Empty;
        
        HttpCllient = httpClient;
        Type = symbolType;
        UseProxy = useProxy;
        _walletAddress = walletAddress;
        _agentAddress = agentAddress;
        _signatureService = signatureService;
        httpClient.DefaultRequestHeaders.Add("User-Agent", ProgramCore.UserAgent);
    }

    public static long GetNonce()
    {
        using (LockObj.EnterScope())
        {
            // Seconds scaled by one million. A later second jumps well ahead, while calls within
            // the same second step by one: if _lastNonce is N, the next nonce is N + 1.
            var nonce = DateTimeOffset.UtcNow.ToUnixTimeSeconds() * 1_000_000L;

            if (nonce <= _lastNonce)
            {
                nonce = _lastNonce + 1;
            }
            
            _lastNonce = nonce;
            return nonce;
        }
    }

    public override async Task<T> SendSignedAsync<T>(
        string requestUri,
        HttpMethod httpMethod,
        SyncDateTime timestampProvider,
        int recvWindow,
        CancellationToken token, 
        Dictionary<string, object> query = null,
        object content = null)
    {
        if (_signatureService == null)
        {
            throw new AppException(
                AppNotification.RestSignatureNotProvided,
                BaseUrl
            );
        }

        var timestamp = timestampProvider.GetTimestamp();
        
        // With a zero timestamp no authentication fields are added, and the caller's query, if
        // any, is signed as given.
        if (timestamp != 0)
        {
            // Copies the caller's dictionary with its comparer so the caller's dictionary is not
            // mutated. Add throws if the caller already supplied one of these keys.
            query = query == null
                ? new Dictionary<string, object>(StringComparer.Ordinal)
                : new Dictionary<string, object>(query, query.Comparer);
            query.Add("asterChain", "Mainnet");
            query.Add("user", _walletAddress);
            query.Add("signer", _agentAddress);
            query.Add("nonce", GetNonce());
            query.Add("timestamp", timestamp);
            query.Add("recvWindow", recvWindow);
        }

        var sb = new StringBuilder();

        if (query != null)
        {
            sb = HttpUtility.BuildQueryString(query, false, true);
        }
        
        // The signature covers only the parameters built so far, so it must be appended after
        // signing and cannot sign itself.
        var signature = _signatureService.Sign(sb.ToString());

        if (sb.Length > 0)
        {
            sb.Append('&');
        }
        sb.Append("signature=").Append(Uri.EscapeDataString(signature));

        requestUri = $"{requestUri}?{sb}";
        return await SendAsync<T>(requestUri, httpMethod, token, content).ConfigureAwait(false);
    }
}
