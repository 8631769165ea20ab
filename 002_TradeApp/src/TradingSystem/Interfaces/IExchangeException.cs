using Braroro.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Interfaces;

/// <summary>
/// Error shape returned by an exchange, with its numeric code, a label and the exchange's message
/// text.
/// </summary>
internal interface IExchangeException{
	int Code{ get; set; }
	string Label{ get; set; }
	string Message{ get; set; }
}

/// <summary>
/// Base interface for exchange exception converters.
/// </summary>
internal interface IExchangeExceptionConverter{

	/// <summary>
	/// Converts the specified exception into an <see cref="AppRestExceptionInfo"/>.
	/// </summary>
	/// <param name="symbolType">The type of the symbol associated with the exception.</param>
	/// <param name="exception">The exception to convert.</param>
	/// <returns>
	/// An <see cref="AppRestExceptionInfo"/> object containing information about the exception.
	/// </returns>
	AppRestExceptionInfo Convert(SymbolType symbolType, IExchangeException exception);

	/// <summary>
	/// Retrieves a preconfigured "Too Many Requests" exception.
	/// </summary>
	/// <returns>
	/// An <see cref="AppRestExceptionInfo"/> object representing the "Too Many Requests" exception.
	/// </returns>
	AppRestExceptionInfo GetTooManyRequestsException();

	/// <summary>
	/// Fills the error message text if the error coincides with one of the specific failures described in the class attribute.
	/// Also caches the ban expiration time for BannedUntil property when receiving the corresponding message from the exchange.
	/// </summary>
	/// <param name="apiException">API exception</param>
	/// <param name="restMessage">input error message (we don't receive specific failures, so we need to generate a localized message using exchange response message)</param>
	/// <param name="order">An <see cref="Order"/> object for which additional information needs to be processed (can be null).</param>
	/// <param name="bannedUntil">Ban expiration time</param>
	/// <returns>The output error message text.</returns>
	string FillSpecificNotification(IExchangeException apiException, string restMessage, Order order, ref DateTime? bannedUntil);
}
