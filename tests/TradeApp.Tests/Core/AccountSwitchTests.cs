using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;

namespace TradeApp.Tests.Core;

/// <summary>
/// Switching the Crypto account (Settings → General): confirm, save the profile, clear the saved
/// sign-in for the restart, restart; at most one switch at a time.
/// </summary>
public sealed class AccountSwitchTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("core-switch-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task ASwitchClearsTheSavedSignInAndRestartsOnce()
    {
        var saving = new SavingManager(_root, useCryptoProfile: true);
        saving.CryptoProfile.Select("trader@example.com", AppAuthorizationServerType.Prod);
        saving.CryptoCredentials.SaveBootstrap("trader@example.com", "encrypted", autoLogin: true);
        var switcher = new CryptoAccountSwitch();
        var restarts = 0;

        Assert.True(await switcher.ExecuteAsync(() => Task.FromResult(true), () => Task.CompletedTask, saving.ClearCryptoLoginForRestart, () => restarts++));

        Assert.Equal(string.Empty, saving.CryptoCredentials.LoadBootstrap()!.Login);
        Assert.True(saving.HasClearedCryptoLoginForRestart);
        Assert.True(switcher.IsInProgress);
        Assert.False(await switcher.ExecuteAsync(() => Task.FromResult(true), () => Task.CompletedTask, saving.ClearCryptoLoginForRestart, () => restarts++));
        Assert.Equal(1, restarts);
    }

    [Fact]
    public async Task ADeclinedOrFailedSwitchKeepsTheSignInAndCanBeTriedAgain()
    {
        var saving = new SavingManager(_root, useCryptoProfile: true);
        saving.CryptoProfile.Select("trader@example.com", AppAuthorizationServerType.Prod);
        saving.CryptoCredentials.SaveBootstrap("trader@example.com", "encrypted", autoLogin: true);
        var switcher = new CryptoAccountSwitch();

        Assert.False(await switcher.ExecuteAsync(() => Task.FromResult(false), () => Task.CompletedTask, saving.ClearCryptoLoginForRestart, () => { }));
        await Assert.ThrowsAsync<IOException>(() => switcher.ExecuteAsync(
            () => Task.FromResult(true), () => throw new IOException("disk full"), saving.ClearCryptoLoginForRestart, () => { }));

        Assert.False(switcher.IsInProgress);
        Assert.False(switcher.CredentialsCleared);
        Assert.Equal("trader@example.com", saving.CryptoCredentials.LoadBootstrap()!.Login);
        // Without Crypto profiles (the other products) there is no account to switch.
        Assert.Throws<InvalidOperationException>(new SavingManager(_root).ClearCryptoLoginForRestart);
    }
}
