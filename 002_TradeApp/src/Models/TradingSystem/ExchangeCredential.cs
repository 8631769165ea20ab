/*
 * Holds an exchange API credential in plain text and converts it to and from one delimited string
 * for storage. The secret, passphrase and browser token each have a companion property that
 * encrypts on read and decrypts on write through CryptoProvider, so only the plain values are kept
 * in memory. SaveToString writes the key, encrypted secret, encrypted passphrase and wallet in
 * that order. LoadFromString reads them back in the same order and picks a constructor by how many
 * fields survive the split.
 */
#nullable enable

namespace TradeApp.Models.TradingSystem;

using System.ComponentModel.DataAnnotations.Schema;
using TradeApp.Core.Enums;

using static TradeApp.Core.ProgramCore;

internal class ExchangeCredential
{
	#region Static and constant fields, initialization

	/// <summary>
	/// Used as the delimiter between stored fields, so no field value may contain it or the split
	/// in LoadFromString miscounts.
	/// </summary>
	protected const string SavingSeed = "8F2AVm5wL19jcFCr";

	#endregion

	/// <summary>
	/// Fields not passed in are set to empty strings so every string property is non-null; the
	/// longer constructors chain through this one.
	/// </summary>
	public ExchangeCredential(string apiKey,
	                          string apiSecret)
	{
		APIKey = apiKey;
		APISecret = apiSecret;
		PassPhrase = string.Empty;
		BrowserUserToken = string.Empty;
		PublicWallet = string.Empty;
	}

	public ExchangeCredential(string apiKey,
	                          string apiSecret,
	                          string passPhrase)
		: this(apiKey, apiSecret)
	{
		PassPhrase = passPhrase;
	}

	public ExchangeCredential(string apiKey,
	                          string apiSecret,
	                          string passPhrase,
	                          string publicWallet)
		: this(apiKey, apiSecret, passPhrase)
	{
		PublicWallet = publicWallet;
	}

	public bool IsBrowserUserTokenRequired { get; set; }

	public string APIKey { get; set; }

	public string APISecret { get; set; }

	public string PublicWallet { get; set; }

	public bool PublicWalletRequired { get; set; }

	/// <summary>
	/// Encrypted on every read rather than cached; assigning it decrypts the value and replaces
	/// APISecret.
	/// </summary>
	public string APISecretEncrypted
	{
		get => CryptoProvider.Encrypt(APISecret, CryptoDataType.Pass);
		set => APISecret = CryptoProvider.Decrypt(value, CryptoDataType.Pass);
	}

	public string PassPhrase { get; set; }

	public string PassPhraseEncrypted
	{
		get => CryptoProvider.Encrypt(PassPhrase, CryptoDataType.Pass);
		set => PassPhrase = CryptoProvider.Decrypt(value, CryptoDataType.Pass);
	}

	public string BrowserUserToken { get; set; }

	public string BrowserUserTokenEncrypted
	{
		get => CryptoProvider.Encrypt(BrowserUserToken, CryptoDataType.Pass);
		set => BrowserUserToken = CryptoProvider.Decrypt(value, CryptoDataType.Pass);
	}

	public bool PassPhraseRequired { get; set; }

	/// <summary>
	/// Excluded from database mapping. Because &amp;&amp; binds tighter than ||, a blank passphrase
	/// counts only when PassPhraseRequired is set: with key and secret filled, PassPhraseRequired
	/// true and PassPhrase "", the result is true. The browser token is never checked.
	/// </summary>
	[NotMapped]
	public virtual bool IsEmpty =>
		string.IsNullOrWhiteSpace(APIKey) ||
		string.IsNullOrWhiteSpace(APISecret) ||
		PassPhraseRequired && string.IsNullOrWhiteSpace(PassPhrase) ||
		PublicWalletRequired && string.IsNullOrWhiteSpace(PublicWallet);

	public static ExchangeCredential CreateEmpty()
	{
		return new ExchangeCredential(string.Empty, string.Empty);
	}

	public static ExchangeCredential LoadFromString(string value,
	                                                bool allowPassPhrase,
	                                                bool allowPublicWallet)
	{
		// Empty fields are dropped, so a blank wallet written last by SaveToString leaves three
		// entries. The key and wallet are stored plain, and the middle two are decrypted.
		var credentialArray = value.Split(SavingSeed, StringSplitOptions.RemoveEmptyEntries);

		if (credentialArray.Length == 2)
		{
			return new ExchangeCredential(credentialArray[0],
			                              CryptoProvider.Decrypt(credentialArray[1], CryptoDataType.Pass))
			       {
				       PassPhraseRequired = allowPassPhrase,
				       PublicWalletRequired = allowPublicWallet
			       };
		}

		if (credentialArray.Length == 3)
		{
			return new ExchangeCredential(credentialArray[0],
			                              CryptoProvider.Decrypt(credentialArray[1], CryptoDataType.Pass),
			                              CryptoProvider.Decrypt(credentialArray[2], CryptoDataType.Pass))
			       {
				       PassPhraseRequired = allowPassPhrase,
				       PublicWalletRequired = allowPublicWallet
			       };
		}

		if (credentialArray.Length == 4)
		{
			return new ExchangeCredential(credentialArray[0],
			                              CryptoProvider.Decrypt(credentialArray[1], CryptoDataType.Pass),
			                              CryptoProvider.Decrypt(credentialArray[2], CryptoDataType.Pass),
			                              credentialArray[3])
			       {
				       PassPhraseRequired = allowPassPhrase,
				       PublicWalletRequired = allowPublicWallet
			       };
		}

		// Any other count gives a blank credential with both Required flags left false.
		return new ExchangeCredential(string.Empty, string.Empty);
	}

	/// <summary>
	/// The stored form of the credential (SaveToString, secrets encrypted), as the exchange
	/// database column holds it.
	/// </summary>
	public string EncryptedPrivateKey => SaveToString();

	public virtual string SaveToString() =>
		$"{APIKey}{SavingSeed}{APISecretEncrypted}{SavingSeed}{PassPhraseEncrypted}{SavingSeed}{PublicWallet}";
}
