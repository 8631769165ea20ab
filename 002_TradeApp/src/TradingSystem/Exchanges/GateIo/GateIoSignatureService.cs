/*
 * Produces Gate.io request hashes: a static SHA-512 digest of the body and an HMAC-SHA512
 * signature keyed by the secret's UTF-8 bytes, both as lower-case hex. GateIoRestService puts the
 * first inside the string signed by the second.
 */
using System.Security.Cryptography;
using System.Text;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoSignatureService : ISignatureService
{
    private readonly byte[] _keyBytes;
    private string _referer;

    public GateIoSignatureService(string secretKey)
    {
        // Null, empty or whitespace keys throw before any key bytes are stored.
        if (string.IsNullOrWhiteSpace(secretKey))
            throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(GateIoSignatureService));

        _keyBytes = Encoding.UTF8.GetBytes(secretKey);

        // Read once from the GateIo exchange storage entry; the REST service sends it as the
        // channel id header.
        Referer = TradingCore.ExchangeStorage[ExchangeType.GateIo].Referer;
    }

    public string Referer
    {
        get => _referer;
        private set => _referer = value;
    }

    public static string SignPayload(string payload)
    {
        var hash = SHA512.HashData(Encoding.UTF8.GetBytes(payload));

        return hash.ToHEXString()
                   .ToLowerInvariant();
    }

    public string Sign(string payload)
    {
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);

        // A fresh HMAC per call, disposed afterwards, so no hash state carries over between
        // signatures.
        using var hmac = new HMACSHA512(_keyBytes);

        var hashBytes = hmac.ComputeHash(payloadBytes);

        return hashBytes
            .ToHEXString()
            .ToLowerInvariant();
    }
}
