using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.Validation
{
    /// <summary>
    /// Структура, содержащая валидационный статус и информацию о том, что ключ принадлежит запрашиваемому пользователю.
    /// </summary>
    internal sealed record BraroroExchangeCredentialValidationResult
    {
        /// <summary>
        /// Ownership defaults to false, so a result built from a status alone never claims the key
        /// belongs to the user.
        /// </summary>
        public BraroroExchangeCredentialValidationResult(
            ExchangeCredentialValidationStatus validationResult,
            bool isKeyBelongsToAuthorizedUser = false)
        {
            ValidationStatus = validationResult;
            IsKeyBelongsToAuthorizedUser = isKeyBelongsToAuthorizedUser;
        }

        /// <summary>
        /// Статус валидации API-ключа.
        /// </summary>
        internal ExchangeCredentialValidationStatus ValidationStatus { get; set; }

        /// <summary>
        /// Является ли API-ключ принадлежащим запрашиваемому пользователю.
        /// </summary>
        internal bool IsKeyBelongsToAuthorizedUser { get; set; }
    }
}
