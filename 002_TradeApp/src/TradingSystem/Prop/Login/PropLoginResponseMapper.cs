/*
 * Translates login service data into the app's authorization result and update information models.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.Authorization;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal static class PropLoginResponseMapper
    {
        internal static AuthorizeResult ToAuthorizeResult(LoginResponse response)
        {
            if (response.IsValid)
            {
                return new AuthorizeResult(true);
            }

            // An invalid response whose message is null, empty or whitespace counts as bad
            // credentials. For example, Message "   " gives WrongUsernamePassword, while a
            // non-blank message gives ServerMessage carrying that text.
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
        /// Copies each field one to one; UpdateDate becomes Date and UpdateRequered becomes
        /// IsUpdateRequired.
        /// </summary>
        internal static UpdateInformation ToUpdateInformation(UpdateInfo update)
        {
            return new UpdateInformation()
            {
                UpdateVersion = update.UpdateVersion,
                Date = update.UpdateDate,
                DetailsUrl = update.UpdateDetailsUrl,
                DownloadUrl = update.UpdateDownloadUrl,
                UpdateSetupFile = update.UpdateSetupFile,
                IsUpdateRequired = update.UpdateRequered,
            };
        }
    }
}
