/*
 * Outcomes of checking an API key: valid, the service could not be reached, or the key does not
 * exist.
 */
namespace Braroro.Enums;

internal enum ApiKeyValidationStatus{
	Valid,
	ConnectionIssue,
	KeyDoesNotExist
}
