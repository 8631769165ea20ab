using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Binance;

/// <summary>
/// Provides a signature service for signing Binance API requests.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="BinanceSignatureService"/> class.
/// </remarks>
/// <param name="secretKey">The secret key used for signing.</param>
internal sealed class BinanceSignatureService(string secretKey) : ISignatureService
{
    /// <summary>
    /// Gets the reference URL for this signature service.
    /// </summary>
    public string? Referer => null;

    /// <summary>
    /// Signs the specified payload using HMAC-SHA256 and returns a lowercase hexadecimal signature.
    /// </summary>
    /// <param name="payload">The string payload to sign.</param>
    /// <returns>A lowercase hexadecimal HMAC-SHA256 signature.</returns>
    public string Sign(string payload)
    {
        // The payload is encoded as UTF-8 to match the key encoding; for example, the payload
        // "a=1&timestamp=5" becomes 15 bytes before hashing.
        byte[] messageBytes = Encoding.UTF8.GetBytes(payload);
        // A new HMAC instance is made on each call, so concurrent signing shares no mutable hash
        // state.
        using var hmac = new HMACSHA256(_secretKeyBytes);
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexStringLower(hmac.ComputeHash(messageBytes));
    }

    #region Private member

    /// <summary>
    /// Stores UTF-8 encoded bytes of the secret key for HMAC computation.
    /// </summary>
    private readonly byte[] _secretKeyBytes = !string.IsNullOrWhiteSpace(secretKey) ? Encoding.UTF8.GetBytes(secretKey) :
        throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, "BinanceSignatureService");

    #endregion
}
