using System.Security.Cryptography;
using System.Text;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;

namespace TradeApp.Core;

/// <summary>
/// Encrypts the saved password, exchange secrets, proxy passwords and credentials files with
/// AES-GCM, and reads values the account server encrypts for the program (the sign-in reply's
/// GoldKey). The key is the program's own, shared by every copy of it and by its server: it is
/// derived from the key that ships with the program (Assets/BraroroPublicKey.pem); each data type
/// gets its own key derived from it, so a value written as one type does not read as another.
/// Every failure throws CryptographicException.
/// </summary>
internal sealed class CryptoProvider : ICryptoProvider
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public string Encrypt(string stringValue, CryptoDataType dataType)
    {
        var plain = Encoding.UTF8.GetBytes(stringValue ?? string.Empty);
        var result = new byte[NonceSize + TagSize + plain.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(GetKey(dataType), TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));

        return Convert.ToBase64String(result);
    }

    public string Decrypt(string encryptedValue, CryptoDataType dataType)
    {
        // The program keeps a password it does not have as an empty value (GeneralConfig.LoadFromDB).
        if (string.IsNullOrEmpty(encryptedValue))
            return string.Empty;

        byte[] data;
        try
        {
            data = Convert.FromBase64String(encryptedValue ?? string.Empty);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("The encrypted value is not valid.", exception);
        }

        if (data.Length < NonceSize + TagSize)
            throw new CryptographicException("The encrypted value is too short.");

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(GetKey(dataType), TagSize);
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);

        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Reads a key that ships with the program (Assets/{name}.pem). A missing asset throws
    /// FileNotFoundException.
    /// </summary>
    internal static byte[] ImportFromAsset(string name)
    {
        var resource = $"Assets/{name}.pem";
        using var stream = typeof(CryptoProvider).Assembly.GetManifestResourceStream(resource)
            ?? throw new FileNotFoundException("The key is not shipped with the program.", resource);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);

        return memory.ToArray();
    }

    private static byte[] GetKey(CryptoDataType dataType) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ImportFromAsset("BraroroPublicKey"), KeySize, info: Encoding.UTF8.GetBytes(dataType.ToString()));
}
