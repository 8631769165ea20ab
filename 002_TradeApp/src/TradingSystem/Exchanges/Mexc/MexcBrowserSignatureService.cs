using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;

namespace TradeApp.TradingSystem.Exchanges.Mexc
{
    /// <summary>
    /// Signs web-session requests with the browser user token: the MD5 of the nonce, the body and
    /// the tail (from the 8th character) of the MD5 of token and nonce, lowercase hex.
    /// </summary>
    internal sealed class MexcBrowserSignatureService
    {
        private readonly string userToken;

        public MexcBrowserSignatureService(string userToken)
        {
            if (string.IsNullOrWhiteSpace(userToken))
            {
                throw new AppException(AppNotification.ExchangeAuthEmptyCredentials, nameof(MexcBrowserSignatureService));
            }
            this.userToken = userToken;
        }

        public string Sign(long nonce, string body)
        {
            var nonceText = nonce.ToString(CultureInfo.InvariantCulture);
            var key = Md5Hex(userToken + nonceText).Substring(7);
            return Md5Hex(nonceText + body + key);
        }

        private static string Md5Hex(string text) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
