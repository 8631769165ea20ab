using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.Credentials;

namespace TradeApp.Tests.Core;

public sealed class CryptoProfileCredentialsStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "tradeapp-profile-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public void AccountCredentialsAreStoredEncryptedUnderTheSelectedAccount()
    {
        var context = new CryptoProfileContext(_root);
        var profile = context.Select("Trader@Example.com", AppAuthorizationServerType.Prod);
        var store = new CryptoProfileCredentialsStore(Path.Combine(_root, "DO_NOT_SHARE.securedata"), context);

        store.SaveAccount(new CredentialsData { UserConnectionCredentials = [new UserConnectionCredentials()] });

        Assert.DoesNotContain("UserConnectionCredentials", File.ReadAllText(profile.CredentialsPath));
        Assert.Single(store.LoadAccount().UserConnectionCredentials);
    }

    [Fact]
    public void SavedLoginReadsBackAndAClearedOneStaysEmptyUntilRestart()
    {
        var store = new CryptoProfileCredentialsStore(Path.Combine(_root, "DO_NOT_SHARE.securedata"), new CryptoProfileContext(_root));
        store.SaveBootstrap("trader@example.com", "encrypted", autoLogin: true);
        Assert.Equal("trader@example.com", store.LoadBootstrap()!.Login);

        store.ClearBootstrapLoginForRestart();
        store.SaveBootstrap("other@example.com", "encrypted", autoLogin: true);

        var bootstrap = store.LoadBootstrap()!;
        Assert.Equal(string.Empty, bootstrap.Login);
        Assert.True(bootstrap.AutoLogin);
    }
}
