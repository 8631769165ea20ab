using System.Security.Cryptography;
using System.Text;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;

namespace TradeApp.Core;

/// <summary>
/// Encrypts the saved password, exchange secrets, proxy passwords and credentials files with
/// AES-GCM. The key is a random 256-bit key kept in a file of the program's data folder, made on
/// first use; each data type gets its own key derived from it, so a value written as one type does
/// not read as another. Every failure throws CryptographicException.
/// </summary>
internal sealed class CryptoProvider : ICryptoProvider
{
    private const string KeyFileName = "crypto.key";
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lock _keyLock = new();

    private readonly string _keyPath;
    private byte[]? _key;

    internal CryptoProvider()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TradeApp"))
    {
    }

    /// <param name="keyFolder"> Folder that holds the key file. </param>
    internal CryptoProvider(string keyFolder)
    {
        _keyPath = Path.Combine(keyFolder, KeyFileName);
    }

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

    private byte[] GetKey(CryptoDataType dataType)
    {
        var master = _key ?? LoadOrCreateKey();

        return HKDF.DeriveKey(HashAlgorithmName.SHA256, master, KeySize, info: Encoding.UTF8.GetBytes(dataType.ToString()));
    }

    private byte[] LoadOrCreateKey()
    {
        using (_keyLock.EnterScope())
        {
            if (_key is not null)
                return _key;

            try
            {
                if (File.Exists(_keyPath))
                {
                    var stored = File.ReadAllBytes(_keyPath);
                    if (stored.Length != KeySize)
                        throw new CryptographicException("The key file is damaged.");

                    return _key = stored;
                }

                var key = RandomNumberGenerator.GetBytes(KeySize);
                Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
                using (var file = System.OperatingSystem.IsWindows()
                    ? new FileStream(_keyPath, FileMode.CreateNew, FileAccess.Write)
                    : new FileStream(_keyPath, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    }))
                {
                    file.Write(key);
                }

                return _key = key;
            }
            catch (IOException exception)
            {
                throw new CryptographicException("The key file cannot be read or written.", exception);
            }
        }
    }
}
