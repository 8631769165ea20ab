namespace TradeApp.Models.Configuration.Credentials;

/// <summary>
/// Сохранённый набор учётных данных Prop-клиента для одного окружения.
/// </summary>
public sealed class PropLoginCredentialData
{
    /// <summary>
    /// Идентификатор окружения, которое относится к передаваемым учётным данным.
    /// </summary>
    public int Environment { get; set; }

    /// <summary>
    /// Торговый логин клиента.
    /// </summary>
    public string Login { get; set; } = string.Empty;

    /// <summary>
    /// Зашифрованный пароль торгового аккаунта.
    /// </summary>
    public string PasswordEncrypted { get; set; } = string.Empty;
}
