using System.Reflection;
using Avalonia.Headless.XUnit;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Authorization;
using TradeApp.TradingSystem.Braroro;
using Microsoft.AspNetCore.Builder;
using TradeApp.Stubs.AccountServer;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Windows;
using TradeApp.ViewModels;
using TradeApp.Windows;
using Braroro.Utils;

namespace TradeApp.Tests.Servers;

/// <summary>
/// The test process's account stand-in (HeadlessSetup), which TRADEAPP_ACCOUNT_SERVER points the
/// terminal at (read once a process).
/// </summary>
public sealed class AccountStandIn : IAsyncLifetime
{
    public async ValueTask InitializeAsync() => await HeadlessSetup.StartAccountServerAsync();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Crypto sign-in as the sign-in window runs it: its view model sends the typed login and password
/// through BraroroAuthorizer to the account stand-in.
/// </summary>
public sealed class CryptoSignInTests : IClassFixture<AccountStandIn>
{
    private static Task<(AuthorizationWindow Window, AuthorizationWindowViewModel ViewModel)> SignInWindowAsync(string password)
    {
        // The exchanges sign-in hands their help links to, registered as the program starts them.
        ExchangeTestKit.EnsureExchanges();
        var window = new AuthorizationWindow();
        var viewModel = (AuthorizationWindowViewModel)window.DataContext!;
        viewModel.Login = HeadlessSetup.Login;
        viewModel.Password = password;
        return Task.FromResult((window, viewModel));
    }

    /// <summary>The view model's own sign-in call (the window's command runs it, and shows a failure in a dialog).</summary>
    private static Func<Task<AuthorizeResult>> Core(AuthorizationWindowViewModel viewModel) =>
        typeof(AuthorizationWindowViewModel).GetMethod("AuthorizeCoreAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .CreateDelegate<Func<Task<AuthorizeResult>>>(viewModel);

    [AvaloniaFact]
    public async Task SignIn_StartedAccount_ClosesTheWindowAndAuthorizesItsProfileForTheUserData()
    {
        var (window, viewModel) = await SignInWindowAsync(HeadlessSetup.Password);
        var shown = window.ShowAndWaitAsync();
        string? error = null;

        await viewModel.AuthorizeAsync(Core(viewModel), () => window.HideWithResult(true), message => Task.FromResult(error = message));

        Assert.Null(error);
        Assert.True(await shown);
        // What ProgramCore.LoadCryptoUserData checks before it loads the account's data.
        BraroroAuthorizer.EnsureCryptoAuthorization(ProgramCore.SavingManager.CryptoProfile.Current);
        ProgramCore.ConfigManager.General.Login = ProgramCore.ConfigManager.General.Password = string.Empty;
    }

    [AvaloniaFact]
    public async Task SignIn_WrongPassword_ShowsTheTerminalsRefusalAndAuthorizesNothing()
    {
        var (_, viewModel) = await SignInWindowAsync("wrong");
        var authorized = false;
        string? shown = null;

        await viewModel.AuthorizeAsync(Core(viewModel), () => authorized = true, message => Task.FromResult(shown = message));

        Assert.False(authorized);
        Assert.Equal(ProgramCore.Localizer[AuthorizeFailReason.WrongUsernamePassword.GetDescription()].WordWrap(40), shown);
        Assert.Throws<InvalidOperationException>(() =>
            BraroroAuthorizer.EnsureCryptoAuthorization(ProgramCore.SavingManager.CryptoProfile.Current));
        ProgramCore.ConfigManager.General.Login = ProgramCore.ConfigManager.General.Password = string.Empty;
    }
}
