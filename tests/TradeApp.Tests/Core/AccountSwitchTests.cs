using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.Tests.Windows;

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

    [AvaloniaFact]
    public async Task ASignedInSwitchSavesTheProfileAndRestarts()
    {
        await HeadlessSetup.SignInAsync();
        HeadlessSetup.ForgetSavedLayout();
        // The switch saves the notices table too: other tests' notices name exchanges (Prop) this session has not.
        ProgramCore.Notifier.TableNotifier.ClearNotificationRecords();
        // A scheduled save that failed before (those notices, another test's DOM whose layout.db a test dropped) is theirs, not this switch's.
        ProgramCore.ResumeCryptoProfileSaves();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        var switcher = new CryptoAccountSwitch();
        var restarts = 0;
        // App clears the sign-in flag once the main window is up; the switch runs from there.
        ProgramCore.IsAuthorization = false;
        try
        {
            // As GeneralSettingsControl's button runs it, with the restart and the cleared sign-in counted.
            Assert.True(await switcher.ExecuteAsync(() => Task.FromResult(true),
                ProgramCore.SaveCryptoProfileForRestartAsync, () => { }, () => restarts++));
        }
        finally
        {
            ProgramCore.IsAuthorization = true;
            ProgramCore.ResumeCryptoProfileSaves();
            ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
            HeadlessSetup.ForgetSavedLayout();
        }
        Assert.Equal(1, restarts);
    }
}
