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
/// The account stand-in on a free port, which TRADEAPP_ACCOUNT_SERVER points the terminal at (read
/// once a process), with the terminal's data folder in a temporary one.
/// </summary>
public sealed class AccountStandIn : IAsyncLifetime
{
    internal WebApplication Server { get; } = AccountServerApp.Build(new AccountServerOptions
    {
        Login = "trader", Password = "pa55", Url = "http://127.0.0.1:0",
    });

    private readonly DirectoryInfo _dataFolder = Directory.CreateTempSubdirectory("tradeapp-signin-");

    public async ValueTask InitializeAsync()
    {
        await Server.StartAsync();
        Environment.SetEnvironmentVariable("TRADEAPP_ACCOUNT_SERVER", Server.Urls.First());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataFolder.FullName);
        if (!ProductContext.IsInitialized)
            ProductContext.InitializeForTests(ProductCatalog.GetProfile("crypto"));
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        _dataFolder.Delete(true);
    }
}

/// <summary>
/// Crypto sign-in as the sign-in window runs it: its view model sends the typed login and password
/// through BraroroAuthorizer to the account stand-in.
/// </summary>
public sealed class CryptoSignInTests(AccountStandIn standIn) : IClassFixture<AccountStandIn>
{
    private AuthorizationWindowViewModel SignInWindow(out AuthorizationWindow window, string password)
    {
        Assert.NotEmpty(standIn.Server.Urls);
        if (ProgramCore.ConfigManager is null)
            ProgramCore.Initialize();
        window = new AuthorizationWindow();
        var viewModel = (AuthorizationWindowViewModel)window.DataContext!;
        viewModel.Login = "trader";
        viewModel.Password = password;
        return viewModel;
    }

    [AvaloniaFact]
    public async Task SignIn_StartedAccount_ClosesTheWindowAndAuthorizesItsProfileForTheUserData()
    {
        var viewModel = SignInWindow(out var window, "pa55");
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
