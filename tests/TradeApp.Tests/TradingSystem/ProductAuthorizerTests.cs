using System.Net;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;
using TradeApp.TradingSystem.Authorization;

namespace TradeApp.Tests.TradingSystem;

// Sign-in goes to the crypto account service or to the prop server by the product mode; the prop
// sign-in carries the chosen server (primary or backup).
public class ProductAuthorizerTests
{
    private sealed class PropSignIn : IPropBraroroAuthorizer
    {
        internal PropBraroroLoginEnvironment? Environment;

        public Task<AuthorizeResult> AuthorizeAsync(string login, string password, PropBraroroLoginEnvironment environment)
        {
            Environment = environment;
            // The prop stub fails while the crypto one succeeds, so each result shows which
            // sign-in answered.
            return Task.FromResult(new AuthorizeResult(false));
        }
    }

    [Fact]
    public async Task AuthorizeAsync_SendsEachModeToItsOwnSignIn()
    {
        NetworkCredential? crypto = null;
        var prop = new PropSignIn();
        var authorizer = new ProductAuthorizer(credential => { crypto = credential; return Task.FromResult(new AuthorizeResult(true)); }, prop);

        // In crypto mode the Backup environment goes nowhere, and the prop stub is never called.
        Assert.True((await authorizer.AuthorizeAsync(ProductMode.Crypto, "user", "pass", PropBraroroLoginEnvironment.Backup)).IsSuccess);
        Assert.Equal(("user", "pass"), (crypto!.UserName, crypto.Password));
        Assert.Null(prop.Environment);

        Assert.False((await authorizer.AuthorizeAsync(ProductMode.Prop, "user", "pass", PropBraroroLoginEnvironment.Backup)).IsSuccess);
        // In prop mode the chosen environment is passed on unchanged.
        Assert.Equal(PropBraroroLoginEnvironment.Backup, prop.Environment);
    }
}
