using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams
{
    /// <summary>
    /// Команда в сервисе Braroro.
    /// </summary>
    [DataContract]
    internal sealed record BraroroTeam
    {
        /// <summary>
        /// Уникальный идентификатор команды в сервисе Braroro.
        /// </summary>
        [DataMember(Name = "team_uuid")]
        public string TeamUuid { get; set; } = string.Empty;

        /// <summary>
        /// Активна ли команда.
        /// </summary>
        [DataMember(Name = "active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Название команды.
        /// </summary>
        [DataMember(Name = "title")]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Описание команды.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Статус пользователя среди членов команды.
        /// </summary>
        [DataMember(Name = "user_status")]
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroTeamUserStatus>))]
        public BraroroTeamUserStatus UserStatus { get; set; }

        /// <summary>
        /// Роль пользователя в команде.
        /// </summary>
        [DataMember(Name = "role")]
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroTeamRole>))]
        public BraroroTeamRole Role { get; set; }

        /// <summary>
        /// Зарегистрирован ли текущий пользователь в качестве получателя только админских оповещений.
        /// </summary>
        [DataMember(Name = "admin_alerts")]
        public bool AdminAlertsOnly { get; set; }

        /// <summary>
        /// Можно ли автору отправлять оповещения в команду.
        /// </summary>
        public bool CanSendAlert => IsActive
            && UserStatus == BraroroTeamUserStatus.approved
            && (Role is BraroroTeamRole.lead
                or BraroroTeamRole.admin || !AdminAlertsOnly);
    }
}
