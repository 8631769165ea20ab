namespace TradeApp.Windows.ChartNew.Elements {
	/// <summary>
	/// Компановка элементов
	/// </summary>
	internal enum CompositionType {
		/// <summary>
		/// Compatible elements can be active together, while an exclusive element cannot share with
		/// others.
		/// </summary>
		Compatible,
		Exclusive
	}
}
