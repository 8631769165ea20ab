using Braroro.Enums;
using TradeApp.Models.TradingSystem;


namespace TradeApp.Windows.ChartNew.Elements {
	/// <summary>
	/// Активный режим
	/// </summary>
	internal enum ActiveMode {
		/// <summary>
		/// Перекрестие
		/// </summary>
		Cross,
		/// <summary>
		/// Перетаскивание
		/// </summary>
		Drag,
		/// <summary>
		/// Линейка
		/// </summary>
		Ruler,
		/// <summary>
		/// Рисование
		/// </summary>
		Draw,
		/// <summary>
		/// Создание уровня
		/// </summary>
		DrawLevel,
	}
}
