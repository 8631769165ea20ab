namespace TradeApp.Windows.DOM.Enums;

/// <summary>
///     Represents the different interactions that can occur with orders in the application.
/// </summary>
internal enum OrderInteractions{
	/// <summary>
	///     The order interaction area.
	/// </summary>
	Area,

	/// <summary>
	///     An element inside an area that yields the hover to deeper elements.
	/// </summary>
	Inside = 1,

	/// <summary>
	///     The order interaction border.
	/// </summary>
	Border = 2,

	/// <summary>
	///     The order interaction button.
	/// </summary>
	Button,

	/// <summary>
	///     The order interaction level.
	/// </summary>
	Level
}
