using System.Security.Cryptography;
using TradeApp.Core.Enums;

namespace TradeApp.Core.Interfaces
{
    /// <summary>
    /// Interface for cryptographic provider that handles encryption and decryption of sensitive data.
    /// Provides methods for encrypting and decrypting strings using various cryptographic algorithms.
    /// </summary>
    interface ICryptoProvider
    {
        // Encrypt string using CryptoAlg
        // Throws CryptographicException in case of failure
        string Encrypt(string stringValue, CryptoDataType dataType);

        // Decrypt string using same alg
        // Throws CryptographicException in case of failure
        string Decrypt(string encryptedValue, CryptoDataType dataType);
    }
}
