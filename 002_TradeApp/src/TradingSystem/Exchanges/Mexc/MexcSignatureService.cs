/*
 * Signs request payloads for Mexc with HMAC-SHA256 over their UTF-8 bytes, using a secret key
 * checked and encoded once at construction. It also exposes the exchange's configured referer,
 * which is empty when none is set.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Mexc
{
    internal sealed class MexcSignatureService : ISignatureService
    {
        private readonly byte[] secretKeyBytes;

        public MexcSignatureService(string secretKey)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
            {
                throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(MexcSignatureService));
            }
            this.secretKeyBytes = Encoding.UTF8.GetBytes(secretKey);
            Referer = TradingCore.ExchangeStorage[ExchangeType.Mexc].Referer ?? string.Empty;
        }

        public string Referer { get; private set; }

        public string Sign(string payload)
        {
            // A new hasher per call keeps Sign free of shared mutable state; the output is always
            // 64 lowercase hex characters.
            using var hasher = new HMACSHA256(secretKeyBytes);
            return Convert.ToHexString(hasher.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
        }
    }
}
