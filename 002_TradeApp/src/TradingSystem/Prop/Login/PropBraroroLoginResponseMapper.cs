using TradeApp.Core.Enums;
using TradeApp.Models.Authorization;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// Maps the decoded Prop login service response onto the application's existing authorization model: the
/// <see cref="AuthorizeResult"/> consumed by AuthorizeManager/the login view, and the update information the login
/// reports. Failed logins carry no failure-reason code, so the server message, when present, is preserved for the
/// login view's error notification.
/// </summary>
internal static class PropBraroroLoginResponseMapper
{
    internal static AuthorizeResult ToAuthorizeResult(LoginResponse response)
    {
        if (response.IsValid)
        {
            return new AuthorizeResult(true);
        }

        // A whitespace-only message counts as missing, and the failure is reported as wrong
        // username or password.
        if (string.IsNullOrWhiteSpace(response.Message))
        {
            return new AuthorizeResult(false, AuthorizeFailReason.WrongUsernamePassword);
        }

        return new AuthorizeResult(false, AuthorizeFailReason.ServerMessage)
        {
            ServerMessage = response.Message
        };
    }

    /// <summary>
    /// A one-to-one field copy. The IsUpdateRequired value comes from the response field
    /// UpdateRequered.
    /// </summary>
    internal static UpdateInformation ToUpdateInformation(UpdateInfo update)
    {
        return new UpdateInformation
        {
            UpdateVersion = update.UpdateVersion,
            Date = update.UpdateDate,
            DetailsUrl = update.UpdateDetailsUrl,
            DownloadUrl = update.UpdateDownloadUrl,
            UpdateSetupFile = update.UpdateSetupFile,
            IsUpdateRequired = update.UpdateRequered
        };
    }
}
