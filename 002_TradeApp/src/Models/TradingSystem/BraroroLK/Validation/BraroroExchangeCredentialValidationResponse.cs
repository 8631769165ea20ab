using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.Validation
{
    /// <summary>
    /// Плоская структура, содержащая информацию о валидности API-ключа для выбранного биржевого счета.
    /// </summary>
    internal sealed record BraroroExchangeCredentialValidationResponse
    {
        /// <summary>
        /// The server field name differs from the property name.
        /// </summary>
        [DataMember(Name = "belongsToCurrentUser")]
        public bool IsBelongsToCurrentUser { get; init; }
    }
}
