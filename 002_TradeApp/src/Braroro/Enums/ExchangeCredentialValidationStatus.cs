/*
 * Results of validating exchange credentials, naming which part failed or that no response
 * arrived.
 */
namespace Braroro.Enums;

internal enum ExchangeCredentialValidationStatus{
	Valid,
	APIKeyInvalid,
	APISecretInvalid,
	PassPhraseInvalid,
	Invalid,
	NoResponseReceived,
	NotReferral
}
