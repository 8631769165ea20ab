/*
 * Signs OKX request payloads with HMAC-SHA256, keyed by the UTF-8 bytes of the secret, and returns
 * the digest as Base64. The constructor rejects a blank secret and stores the exchange's referer,
 * which is never null.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX;

sealed class OKXSignatureService : ISignatureService
{
    private readonly byte[] _secretBytes;

    public OKXSignatureService(string secretKey)
    {
        if (string.IsNullOrWhiteSpace(secretKey))
        {
            throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(OKXSignatureService));
        }

        _secretBytes = Encoding.UTF8.GetBytes(secretKey);
        Referer = TradingCore.ExchangeStorage[ExchangeType.OKX].Referer ?? string.Empty;
    }

    public string Referer { get; private set; }

    public string Sign(string payload)
    {
        var data = Encoding.UTF8.GetBytes(payload);

        // A new HMAC instance is created and disposed on every call, so Sign keeps no state
        // besides the key bytes.
        using var hmac = new HMACSHA256(_secretBytes);

        var hash = hmac.ComputeHash(data);

        return Convert.ToBase64String(hash);
    }
}
