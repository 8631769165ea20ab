using System.Security.Cryptography;
using System.Text;
using TradeApp.Core;
using TradeApp.Core.Enums;

namespace TradeApp.Tests.Core;

public sealed class CryptoProviderTests
{
    [Fact]
    public void ValueRoundTripsAndIsNotStoredPlain()
    {
        var encrypted = new CryptoProvider().Encrypt("s3cret пароль", CryptoDataType.Pass);

        Assert.DoesNotContain("s3cret", encrypted);
        // Another provider reads it, as the program does after a restart.
        Assert.Equal("s3cret пароль", new CryptoProvider().Decrypt(encrypted, CryptoDataType.Pass));
        // No saved password is kept as an empty value, and reads as none.
        Assert.Equal(string.Empty, new CryptoProvider().Decrypt(string.Empty, CryptoDataType.Pass));
    }

    [Fact]
    public void WrongTypeOrDamagedValueIsRefused()
    {
        var encrypted = new CryptoProvider().Encrypt("secret", CryptoDataType.File);
        var damaged = Convert.FromBase64String(encrypted);
        damaged[^1] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => new CryptoProvider().Decrypt(encrypted, CryptoDataType.Pass));
        Assert.ThrowsAny<CryptographicException>(() => new CryptoProvider().Decrypt(Convert.ToBase64String(damaged), CryptoDataType.File));
        Assert.ThrowsAny<CryptographicException>(() => new CryptoProvider().Decrypt("not base64!", CryptoDataType.File));
    }

    [Fact]
    public void ShippedPublicKeyImportsAsRsa()
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(Encoding.UTF8.GetString(CryptoProvider.ImportFromAsset("BraroroPublicKey")));

        Assert.Equal(2048, rsa.KeySize);
        Assert.Throws<FileNotFoundException>(() => CryptoProvider.ImportFromAsset("NoSuchKey"));
    }
}
