/*
 * Signs request payloads with HMAC-SHA256 under a secret key fixed at construction and returns the
 * hash as Base64; it also exposes a referer read from the Kucoin entry of the shared exchange
 * storage.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Kucoin;

internal sealed class KucoinSignatureService : ISignatureService
{
  internal const string SpotPartner = "BraroroCrypto";
  internal const string SpotBrokerKey = "YOUR_SPOT_BROKER_KEY";
  internal const string SpotBrokerName = "BraroroCrypto";

  internal const string FuturesPartner = "BraroroCryptoFutures";
  internal const string FuturesBrokerKey = "YOUR_FUTURES_BROKER_KEY";
  internal const string FuturesBrokerName = "BraroroCryptoFutures";

  private readonly byte[] SecretBytes;
  private string _referer;

  public KucoinSignatureService(string secretKey)
  {
    // Null, empty or whitespace-only secrets are rejected before any key bytes are stored, so Sign
    // never runs with an empty key.
    if (string.IsNullOrWhiteSpace(secretKey) is true)
    {
      throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, "KucoinSignatureService");
    }

    SecretBytes = Encoding.UTF8.GetBytes(secretKey);
    // A missing stored referer becomes an empty string.
    Referer = TradingCore.ExchangeStorage[ExchangeType.Kucoin].Referer ?? string.Empty;
  }

  public string Referer
  {
    get => _referer;
    private set => _referer = value;
  }

  public string Sign(string payload)
  {
    var dataBytes = Encoding.UTF8.GetBytes(payload);

    // A fresh HMAC per call shares no hasher state between calls and is disposed when Sign
    // returns.
    using var hmac = new HMACSHA256(SecretBytes);
    var hash = hmac.ComputeHash(dataBytes);

    return Convert.ToBase64String(hash);
  }
}
