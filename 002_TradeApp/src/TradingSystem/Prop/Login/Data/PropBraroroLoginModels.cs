/*
 * JSON shapes for the login exchange, mapped to exact property names through JsonPropertyName. The
 * request is built once and only read. The response and its update block have settable properties
 * with defaults, so fields missing from the reply leave empty strings, empty server lists or
 * false.
 */
namespace TradeApp.TradingSystem.Prop.Login.Data;

using System.Text.Json.Serialization;

internal sealed class LoginRequest
{
	internal LoginRequest(string login, string password, string appName, string version)
	{
		Login = login; Password = password; AppName = appName; Version = version;
	}
	/// <summary>
	/// Get-only properties are enough here because this type is only written to JSON.
	/// </summary>
	[JsonPropertyName("Login")] public string Login { get; }
	[JsonPropertyName("Password")] public string Password { get; }
	[JsonPropertyName("AppName")] public string AppName { get; }
	[JsonPropertyName("Version")] public string Version { get; }
}

internal sealed class LoginResponse
{
	[JsonPropertyName("IsValid")] public bool IsValid { get; set; }
	[JsonPropertyName("Message")] public string Message { get; set; } = string.Empty;
	[JsonPropertyName("Token")] public string Token { get; set; } = string.Empty;
	[JsonPropertyName("Update")] public UpdateInfo? Update { get; set; }
	/// <summary>
	/// These initializers cover a missing field, but an explicit JSON null still sets the list to
	/// null, so callers must check.
	/// </summary>
	[JsonPropertyName("TransServers")] public List<string>? TransServers { get; set; } = new();
	[JsonPropertyName("MdServers")] public List<string>? MdServers { get; set; } = new();
	[JsonPropertyName("HistServers")] public List<string>? HistServers { get; set; } = new();
}

internal sealed class UpdateInfo
{
	[JsonPropertyName("UpdateVersion")] public string UpdateVersion { get; set; } = string.Empty;
	[JsonPropertyName("UpdateDate")] public string UpdateDate { get; set; } = string.Empty;
	[JsonPropertyName("UpdateDetailsUrl")] public string UpdateDetailsUrl { get; set; } = string.Empty;
	[JsonPropertyName("UpdateDownloadUrl")] public string UpdateDownloadUrl { get; set; } = string.Empty;
	[JsonPropertyName("UpdateSetupFile")] public string UpdateSetupFile { get; set; } = string.Empty;
	[JsonPropertyName("UpdateRequered")] public bool UpdateRequered { get; set; }
}
