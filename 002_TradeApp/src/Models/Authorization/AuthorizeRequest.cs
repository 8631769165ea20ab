/*
 * Immutable login payload: the constructor arguments become read-only properties, and
 * System.Text.Json writes each one under the lowercase or snake_case key given in its attribute.
 */
using System.Text.Json.Serialization;

namespace TradeApp.Models.Authorization;

internal sealed class AuthorizeRequest(string login, string password, string appName, string appVersion, string osVersion)
{
    [JsonPropertyName("login")]
    public string Login { get; } = login;

    [JsonPropertyName("password")]
    public string Password { get; } = password;

    [JsonPropertyName("app")]
    public string AppName { get; } = appName;

    [JsonPropertyName("version")]
    public string AppVersion { get; } = appVersion;

    [JsonPropertyName("os_version")]
    public string OSVersion { get; } = osVersion;
}
