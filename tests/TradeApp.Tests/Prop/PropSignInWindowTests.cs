using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.ViewModels;
using TradeApp.Windows;

namespace TradeApp.Tests.Prop;

// Prop sign-in as App starts it: the sign-in window with the chosen server, its view model, the
// prop authorizer and the login service over TCP to a loopback login server.
[Collection(nameof(PropLoginServiceTests))]
public class PropSignInWindowTests
{
    [AvaloniaFact]
    public async Task SignIn_OnTheChosenServer_ClosesTheWindowAndKeepsTheSession()
    {
        await using var server = PropLoginServiceTests.StartLoginServer();
        Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, $"127.0.0.1:{server.Port}");
        try
        {
            var window = new PropBraroroAuthorizationWindow(new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport(TimeSpan.FromSeconds(5)))));
            var viewModel = Assert.IsType<PropBraroroAuthorizationWindowViewModel>(window.DataContext);
            viewModel.SelectedEnvironment = PropBraroroLoginEnvironment.Backup;
            viewModel.Login = "trader";
            viewModel.Password = "secret";
            var shown = window.ShowAndWaitAsync();

            await viewModel.AuthorizeCommand.Execute(window);

            Assert.True(await shown.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("t-1", PropBraroroLoginSession.Current!.Token);
            Assert.Equal(PropBraroroLoginEnvironment.Backup, ProgramCore.ConfigManager.PropLogin.SelectedEnvironment);
        }
        finally
        {
            Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, null);
        }
    }

    // Closing the sign-in window with the window's own close button ends the start's wait with no
    // sign-in, so the program shuts down instead of waiting with no window.
    [AvaloniaFact]
    public async Task ClosingTheWindow_EndsTheWaitWithoutSigningIn()
    {
        var window = new PropBraroroAuthorizationWindow(new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport())));
        var shown = window.ShowAndWaitAsync();

        window.Close();

        Assert.False(await shown.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    // Each server keeps the login typed for it: a server with none shows an empty form (no
    // password to decrypt), and coming back restores the first one's.
    [AvaloniaFact]
    public void ChoosingAnotherServer_ShowsThatServersOwnCredentials()
    {
        var viewModel = new PropBraroroAuthorizationWindowViewModel(new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport())));
        // The configuration is the process's own: start from an empty form and no saved servers.
        viewModel.Login = viewModel.Password = "";
        ProgramCore.ConfigManager.PropLogin.LoadCredentials([]);
        viewModel.SelectedEnvironment = PropBraroroLoginEnvironment.Test;
        viewModel.Login = "tester";
        viewModel.Password = "pw";

        viewModel.SelectedEnvironment = PropBraroroLoginEnvironment.Primary;
        Assert.Equal(("", "", false), (viewModel.Login, viewModel.Password, viewModel.IsValid));

        viewModel.SelectedEnvironment = PropBraroroLoginEnvironment.Test;
        Assert.Equal(("tester", "pw"), (viewModel.Login, viewModel.Password));
    }

    // A refusal shows the server's own message; a login server that cannot be reached shows the
    // terminal's text for it (the localization is empty, so its key); either way the window stays
    // and the form can be sent again.
    [AvaloniaFact]
    public async Task SignIn_RefusedOrServerDown_ShowsWhyAndKeepsTheFormOpen()
    {
        var authorizer = new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport(TimeSpan.FromSeconds(5))));
        var viewModel = new PropBraroroAuthorizationWindowViewModel(authorizer);
        viewModel.Login = "trader";
        viewModel.Password = "wrong";
        var messages = new List<string>();
        var authorized = false;
        Task SignInAsync() => viewModel.AuthorizeAsync(
            () => authorizer.AuthorizeAsync(viewModel.Login, viewModel.Password, viewModel.SelectedEnvironment),
            () => authorized = true,
            message => { messages.Add(message); return Task.CompletedTask; });

        int closedPort;
        await using (var server = PropLoginServiceTests.StartLoginServer())
        {
            closedPort = server.Port;
            Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, $"127.0.0.1:{server.Port}");
            try { await SignInAsync(); }
            finally { Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, null); }
        }
        Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, $"127.0.0.1:{closedPort}");
        try { await SignInAsync(); }
        finally { Environment.SetEnvironmentVariable(PropBraroroLoginEndpointCatalog.EndpointOverrideVariable, null); }

        Assert.Equal(["Wrong login or password", "AuthServerTimeoutText"], messages);
        Assert.False(authorized);
        Assert.True(viewModel.CanAuthorize);
        Assert.Null(PropBraroroLoginSession.Current);
    }
}
