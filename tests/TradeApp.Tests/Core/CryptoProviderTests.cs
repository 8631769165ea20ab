using System.Security.Cryptography;
using System.Text;
using TradeApp.Core;
using TradeApp.Core.Enums;

namespace TradeApp.Tests.Core;

public sealed class CryptoProviderTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "tradeapp-crypto-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    [Fact]
    public void ValueRoundTripsThroughTheKeyFileAndIsNotStoredPlain()
    {
        var encrypted = new CryptoProvider(_folder).Encrypt("s3cret пароль", CryptoDataType.Pass);

        Assert.DoesNotContain("s3cret", encrypted);
        // A second provider reads the same key file, as the program does after a restart.
        Assert.Equal("s3cret пароль", new CryptoProvider(_folder).Decrypt(encrypted, CryptoDataType.Pass));
    }

    [Fact]
    public void WrongKeyWrongTypeOrDamagedValueIsRefused()
    {
        var encrypted = new CryptoProvider(_folder).Encrypt("secret", CryptoDataType.File);
        var otherKey = new CryptoProvider(Path.Combine(_folder, "other"));

        Assert.ThrowsAny<CryptographicException>(() => otherKey.Decrypt(encrypted, CryptoDataType.File));
        Assert.ThrowsAny<CryptographicException>(() => new CryptoProvider(_folder).Decrypt(encrypted, CryptoDataType.Pass));
        Assert.ThrowsAny<CryptographicException>(() => new CryptoProvider(_folder).Decrypt("not base64!", CryptoDataType.File));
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
