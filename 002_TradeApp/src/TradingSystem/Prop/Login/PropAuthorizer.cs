/*
 * Authorizes a prop login by calling the injected login service and recording the outcome in
 * shared session state. The session is cleared before the call and set only when the response is
 * valid. Any update details in that response are passed to UpdateManager. Exceptions from the
 * service or the mapping are logged and become a failed result with reason Exception.
 */
using System;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Product;
using TradeApp.Models.Authorization;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal sealed class PropAuthorizer : IPropAuthorizer
    {
        internal const string BackendAppVersion = "6.5.18";

        private readonly IPropLoginService _loginService;

        internal PropAuthorizer(IPropLoginService loginService)
        {
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
        }

        public async Task<AuthorizeResult> AuthorizeAsync(string login, string password, PropLoginEnvironment environment)
        {
            // Clearing first means a failed or throwing attempt leaves no session from an earlier
            // login.
            PropLoginSession.Set(null);

            try
            {
                LoginResponse response = await _loginService.LoginAsync(
                    login,
                    password,
                    ProductContext.Current.BackendAppName,
                    BackendAppVersion,
                    environment).ConfigureAwait(false);

                if (response.IsValid)
                {
                    PropLoginSession.Set(response);

                    if (response.Update is not null)
                    {
                        UpdateManager.SetUpdateInformation(
                            PropLoginResponseMapper.ToUpdateInformation(response.Update));
                    }
                }

                // Runs for both valid and invalid responses; the mapper picks the fail reason.
                return PropLoginResponseMapper.ToAuthorizeResult(response);
            }
            catch (Exception exception)
            {
                LogManager.Logging(AppNotification.AppAuthUnknownException, exception);
                return new AuthorizeResult(
                    false,
                    AuthorizeFailReason.Exception);
            }
        }
    }
}
