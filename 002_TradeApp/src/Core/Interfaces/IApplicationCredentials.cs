/*
 * A login name paired with a password held in encrypted form.
 */
namespace TradeApp.Core.Interfaces
{
    internal interface IApplicationCredentials
    {
        string Login { get; set; }
        string PasswordEncrypted { get; set; }
    }
}
