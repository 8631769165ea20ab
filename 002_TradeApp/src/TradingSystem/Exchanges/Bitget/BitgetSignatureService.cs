/*
 * Signs request payloads with HMAC-SHA256, keyed by the UTF-8 bytes of the secret, and returns the
 * Base64 digest. A blank secret is rejected at construction. Referer is read once from the Bitget
 * exchange storage entry.
 */
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Bitget;

internal sealed class BitgetSignatureService : ISignatureService
{
    private readonly byte[] secretKey;

    public string Referer { get; private set; }

    public BitgetSignatureService(string secretKey)
    {
        if (string.IsNullOrWhiteSpace(secretKey))
            throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(BitgetSignatureService));

        this.secretKey = Encoding.UTF8.GetBytes(secretKey);
        Referer = TradingCore.ExchangeStorage[ExchangeType.Bitget].Referer;
    }

    public string Sign(string payload)
    {
        // The payload is percent-decoded before hashing, so "%20" in a query is signed as a space.
        byte[] data = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
        using var hmac = new HMACSHA256(secretKey);
        return Convert.ToBase64String(hmac.ComputeHash(data));
    }
}
