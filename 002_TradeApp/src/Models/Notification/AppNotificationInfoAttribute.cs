using System.Linq;

using EnumsNET;

namespace TradeApp.Models.Notification;

/// <summary>
/// An attribute that holds info about <see cref="AppNotification"/> enumeration
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed partial class AppNotificationInfoAttribute : Attribute
{
	/// <summary>
	/// Notification constructor
	/// </summary>
	/// <param name="type">Notification type</param>
	/// <param name="groupType">Type group of notification</param>
	/// <param name="loggerPatternKey">Localization key for logging</param>
	/// <param name="userNotificationPatternKey">Localization key for user notifications, or null is no notification should be displayed to user</param>
	/// <param name="iconAssetPath">Path to icon asset</param>
	public AppNotificationInfoAttribute(
		AppNotificationType type,
		AppNotificationGroupType groupType,
		string loggerPatternKey,
		string userNotificationPatternKey = null,
		string iconAssetPath = null)
	{
		Type = type;
		GroupType = groupType;
		LoggerPattern = loggerPatternKey;
		UserNotificationPattern = userNotificationPatternKey;
		IconAssetPath = iconAssetPath;
	}

	/// <summary>
	/// Notification type
	/// </summary>
	public AppNotificationType Type { get; }

	/// <summary>
	/// Notification type group.
	/// </summary>
	public AppNotificationGroupType GroupType { get; }

	/// <summary>
	/// Localization string key for logger
	/// </summary>
	public string LoggerPattern { get; }

	/// <summary>
	/// Localization string key for user notifications, if null - no notification should be displayed to user
	/// </summary>
	public string UserNotificationPattern { get; }

	/// <summary>
	/// Path to icon asset 
	/// </summary>
	public string IconAssetPath { get; }

	/// <summary>
	/// Gets the notification info attribute of an enum member.
	/// </summary>
	/// <param name="enumMember">Enum member to extract attribute</param>
	/// <returns>Notification attribute or empty <see cref="AppNotificationInfoAttribute"/> if no attribute was set to enumeration.</returns>
	public static AppNotificationInfoAttribute GetAttribute(AppNotification enumMember)
	{
		// Enum members without this attribute fall back to a Warning in the System group with an
		// empty pattern, so callers always get an instance.
		return enumMember.GetAttributes().OfType<AppNotificationInfoAttribute>().FirstOrDefault()
			?? new AppNotificationInfoAttribute(AppNotificationType.Warning, AppNotificationGroupType.System, string.Empty);
	}
}
