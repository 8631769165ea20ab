/*
 * Holds saved login data for JSON: a main login with its encrypted password, an optional
 * auto-login flag, the selected prop environment index, logins for each prop environment, and API
 * credentials for each exchange connection. Secret fields carry an Encrypted suffix, and this code
 * only stores them. The constructors start every string and list empty.
 */
using Google.Protobuf.WellKnownTypes;
using MessagePack;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeApp.Models.Configuration.Credentials;

public sealed class CredentialsData
{
    [JsonPropertyName("login")]
    public string Login { get; set; }

    [JsonPropertyName("password")]
    public string PasswordEncrypted { get; set; }

    /// <summary>
    /// When AutoLogin is null, the key is left out of the written JSON, so an unset value stays
    /// distinct from an explicit false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("auto_login")]
    public bool? AutoLogin { get; set; }

    [JsonPropertyName("selected_prop_index")]
    public int? SelectedPropLoginEnvironment { get; set; }

    [JsonPropertyName("servers")]
    public List<PropBraroroLoginCredentialData> PropLoginCredentials { get; set; }

    [JsonPropertyName("connections")]
    public List<UserConnectionCredentials> UserConnectionCredentials { get; set; }


    /// <summary>
    /// If the JSON lacks a key, the empty value set here stays in place; an explicit JSON null
    /// still replaces it.
    /// </summary>
    public CredentialsData()
    {
        Login = string.Empty;
        PasswordEncrypted = string.Empty;
        PropLoginCredentials = new List<PropBraroroLoginCredentialData>();
        UserConnectionCredentials = [];
    }

}

/// <summary>
/// One prop login per environment, with Environment as a plain int that stays 0 unless set.
/// </summary>
public sealed class PropBraroroLoginCredentialData
{
    [JsonPropertyName("environment")]
    public int Environment { get; set; }

    [JsonPropertyName("login")]
    public string Login { get; set; }

    [JsonPropertyName("password")]
    public string PasswordEncrypted { get; set; }

    public PropBraroroLoginCredentialData()
    {
        Login = string.Empty;
        PasswordEncrypted = string.Empty;
    }
}

/// <summary>
/// One entry per exchange connection, keyed by ID, with MessagePack keys 0 to 7 next to the JSON
/// names. The pass phrase and the browser token each come with a flag that marks whether the
/// connection needs them.
/// </summary>
public sealed class UserConnectionCredentials
{
    [Key(0)]
    [JsonPropertyName("id")]
    public System.Guid ID { get; set; }

    [Key(1)]
    [JsonPropertyName("api_key")]
    public string APIKey { get; set; }


    [Key(2)]
    [JsonPropertyName("api_secret")]
    public string APISecretEncrypted { get; set; }

    [Key(3)]
    [JsonPropertyName("pass_phrase_required")]
    public bool IsPassPhraseRequired { get; set; }

    [Key(4)]
    [JsonPropertyName("pass_phrase")]
    public string PassPhraseEncrypted { get; set; }

    [Key(5)]
    [JsonPropertyName("browser_user_token_required")]
    public bool IsBrowserUserTokenRequired { get; set; }

    [Key(6)]
    [JsonPropertyName("browser_user_token")]
    public string BrowserUserTokenEncrypted { get; set; }

    [Key(7)]
    [JsonPropertyName("public_wallet")]
    public string PublicWallet { get; set; }


    /// <summary>
    /// ID is not assigned here and keeps the default Guid, and both Required flags start false.
    /// </summary>
    public UserConnectionCredentials()
    {
        APIKey = string.Empty;
        APISecretEncrypted = string.Empty;
        PassPhraseEncrypted = string.Empty;
        BrowserUserTokenEncrypted = string.Empty;
        PublicWallet = string.Empty;

    }
}
