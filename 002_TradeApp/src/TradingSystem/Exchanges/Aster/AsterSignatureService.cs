/*
 * Signs payloads with HMAC-SHA256 keyed by the UTF-8 secret and returns the digest as 64 lowercase
 * hex characters. The constructor throws on null, empty or whitespace secrets, so Sign always has
 * a key.
 */
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Aster;

internal sealed class AsterSignatureService : ISignatureService
{
   private readonly byte[] _secretBytes;


   public AsterSignatureService(string secretKey)
   {
      if (string.IsNullOrWhiteSpace(secretKey))
      {
         throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(AsterSignatureService));
      }

      _secretBytes = Encoding.UTF8.GetBytes(secretKey);
   }


   public string? Referer => null;


   public string Sign(string payload)
   {
      var payloadBytes = Encoding.UTF8.GetBytes(payload);
      // A new HMAC per call means concurrent Sign calls share no hashing state.
      using var hmac = new HMACSHA256(_secretBytes);
      return Convert.ToHexString(hmac.ComputeHash(payloadBytes)).ToLowerInvariant();
   }
}
