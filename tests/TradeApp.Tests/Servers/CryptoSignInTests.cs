using System.Reflection;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Authorization;
using TradeApp.Stubs.AccountServer;
using TradeApp.TradingSystem.Braroro;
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
    public async ValueTask InitializeAsync()
    {
        await Windows.HeadlessSetup.StartAccountServerAsync();
        if (!ProductContext.IsInitialized)
            ProductContext.InitializeForTests(ProductCatalog.GetProfile("crypto"));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// Crypto sign-in as the sign-in window runs it: its view model sends the typed login and password
/// through BraroroAuthorizer to the account stand-in.
/// </summary>
public sealed class CryptoSignInTests(AccountStandIn standIn) : IClassFixture<AccountStandIn>
{
    private AuthorizationWindowViewModel SignInWindow(out AuthorizationWindow window, string password)
    {
        if (ProgramCore.ConfigManager is null)
            ProgramCore.Initialize();
        window = new AuthorizationWindow();
        var viewModel = (AuthorizationWindowViewModel)window.DataContext!;
        viewModel.Login = Windows.HeadlessSetup.Login;
        viewModel.Password = password;
        return viewModel;
    }

    [AvaloniaFact]
    public async Task SignIn_StartedAccount_ClosesTheWindowAndAuthorizesItsProfileForTheUserData()
    {
        var viewModel = SignInWindow(out var window, Windows.HeadlessSetup.Password);
        var shown = window.ShowAndWaitAsync();

        await viewModel.AuthorizeAsync(window);

        Assert.True(await shown);
        // What ProgramCore.LoadCryptoUserData checks before it loads the account's data.
        BraroroAuthorizer.EnsureCryptoAuthorization(ProgramCore.SavingManager.CryptoProfile.Current);
    }

    [AvaloniaFact]
    public async Task SignIn_WrongPassword_ShowsTheTerminalsRefusalAndAuthorizesNothing()
    {
        var viewModel = SignInWindow(out _, "wrong");
        var authorize = typeof(AuthorizationWindowViewModel).GetMethod("AuthorizeCoreAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .CreateDelegate<Func<Task<AuthorizeResult>>>(viewModel);
        var authorized = false;
        string? shown = null;

        await viewModel.AuthorizeAsync(authorize, () => authorized = true, message => Task.FromResult(shown = message));

        Assert.False(authorized);
        Assert.Equal(ProgramCore.Localizer[AuthorizeFailReason.WrongUsernamePassword.GetDescription()].WordWrap(40), shown);
        Assert.Throws<InvalidOperationException>(() =>
            BraroroAuthorizer.EnsureCryptoAuthorization(ProgramCore.SavingManager.CryptoProfile.Current));
    }
}
