using System;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;
using TradeApp.Models.Notification;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// Implements the Prop-backed <see cref="AuthorizeService"/> full-authorization seam by exchanging the user's
/// credentials with the fixed Braroro login endpoint and publishing the validated Login&apos;s update information
/// once the exchange succeeds.
/// </summary>
internal sealed class PropBraroroAuthorizer : IPropBraroroAuthorizer
{
    // The client version handshake uses a constant instead of the real assembly version.
    internal const string BackendAppVersion = "1.0.0";

    private readonly IPropBraroroLoginService _loginService;

    internal PropBraroroAuthorizer(IPropBraroroLoginService loginService)
    {
        _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
    }

    /// <summary>
    /// Every failure, including exceptions, comes back as an AuthorizeResult; this method itself
    /// does not throw for a failed login.
    /// </summary>
    public async Task<AuthorizeResult> AuthorizeAsync(
        string login,
        string password,
        PropBraroroLoginEnvironment environment)
    {
        // A fresh exchange publishes its own Login below, so drop any Login left from a previous session first:
        // a failed or inconclusive attempt must not keep reporting the old session's client identity.
        PropBraroroLoginSession.Set(null);

        try
        {
            // The login-service exchange does not resume on the UI thread.
            var response = await _loginService
                .LoginAsync(
                    login,
                    password,
                    ProductContext.Current.BackendAppName,
                    BackendAppVersion,
                    environment)
                .ConfigureAwait(false);

            if (response.IsValid)
            {
                // Only valid responses are stored, so Current is null after any failed attempt.
                PropBraroroLoginSession.Set(response);

                // Update information is published only for a valid login that announces an update.
                if (response.Update is not null)
                {
                    TradeApp.Core.ProgramCore.UpdateManager.SetUpdateInformation(
                        PropBraroroLoginResponseMapper.ToUpdateInformation(response.Update));
                }
            }

            return PropBraroroLoginResponseMapper.ToAuthorizeResult(response);
        }
        catch (Exception ex)
        {
            TradeApp.Core.ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException, ex);
            return new AuthorizeResult(false, AuthorizeFailReason.Exception);
        }
    }
}
