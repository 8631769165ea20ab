using TradeApp.Models.TradingSystem;

namespace TradeApp.Windows.DOM.Elements {
	/// <summary>
	/// Per-frame render options for the order-book control.
	/// </summary>
	internal interface IRenderOptions {
		/// <summary>
		/// Получить или установить, является ли кадром старта обновления цен
		/// </summary>
		bool IsKeyFrame{ get; set; }

		Symbol Symbol{ get; }

		/// <summary>
		/// Is DomControl sobscribed into host view. When is unsubscribed on quotes, text and another is changed color and text
		/// Поптписан ли контрол в пользовательском представлении для ценовых котировок
		/// </summary>
		bool IsSubscribed{ get; set; }
	}
}
