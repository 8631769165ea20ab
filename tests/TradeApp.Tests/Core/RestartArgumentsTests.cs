using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;

namespace TradeApp.Tests.Core;

/// <summary>
/// The arguments ProgramCore.RestartApplication gives the new process: bound to the signed-in
/// Crypto profile so the relaunch applies the operation to the same account.
/// </summary>
public class RestartArgumentsTests
{
    private static readonly CryptoProfilePaths Profile =
        new CryptoProfileContext(Path.GetTempPath()).GetPaths("User@Example.com", AppAuthorizationServerType.Prod);

    [Fact]
    public void ResetIsBoundToTheAccountOnceWithAStableId()
    {
        var bound = CryptoProfileOperation.BindToProfile(["/layout_reset:::true:::login:::secret"], Profile);
        var rebound = CryptoProfileOperation.BindToProfile(bound, Profile);

        Assert.Equal("/layout_reset", bound[0]);
        Assert.Contains(CryptoProfileOperation.AccountArgument + ":::" + Profile.AccountKey, bound);
        Assert.Equal(bound, rebound);
        var operation = CryptoProfileOperation.Parse(rebound)!;
        Assert.Equal(CryptoProfileOperationKind.Reset, operation.Kind);
        Assert.Equal(Profile.AccountKey, operation.AccountKey);
    }

    [Fact]
    public void AnOperationOfAnotherAccountIsRefused()
    {
        var other = new CryptoProfileContext(Path.GetTempPath()).GetPaths("other@example.com", AppAuthorizationServerType.Prod);
        var bound = CryptoProfileOperation.BindToProfile(["/layout_path:::/tmp/a.tac"], other);

        Assert.Throws<InvalidOperationException>(() => CryptoProfileOperation.BindToProfile(bound, Profile));
        Assert.Equal(["/restart:::1"], CryptoProfileOperation.BindToProfile(["/restart:::1"], Profile));
    }
}
