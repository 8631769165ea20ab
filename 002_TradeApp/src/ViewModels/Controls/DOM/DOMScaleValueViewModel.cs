/*
 * A bindable item for one scale preset, holding a boxed int in price mode or a decimal in percent
 * mode. ValueFormatted picks its text based on the runtime type of Value. Setting Value notifies
 * for both Value and ValueFormatted, but IsChecked changes raise no notification.
 */
using System.ComponentModel;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.DOM;

internal sealed class DOMScaleValueViewModel : INotifyPropertyChanged
{
	internal const string PriceScaleFormat = "N0";
	internal const string PercentScaleFormat = "#,0.######";

	private object? __value;
	private PropertyChangedEventHandler? __propertyChanged;
	private bool __isChecked;

	public event PropertyChangedEventHandler? PropertyChanged
	{
		add => __propertyChanged += value;
		remove => __propertyChanged -= value;
	}

	public bool IsChecked
	{
		get => __isChecked;
		set => __isChecked = value;
	}

	public object? Value
	{
		get => __value;
		set
		{
			// object.Equals compares boxed values, so an equal number raises nothing, while int 5
			// and decimal 5 count as different.
			if (object.Equals(__value, value))
			{
				return;
			}

			__value = value;
			__propertyChanged?.Invoke(this, new(nameof(Value)));
			__propertyChanged?.Invoke(this, new(nameof(ValueFormatted)));
		}
	}

	/// <summary>
	/// A decimal keeps up to six fraction digits, so 1234.5 becomes "1,234.5". An int goes through
	/// ScaleToText, and anything else uses ToString, with null giving "".
	/// </summary>
	public string? ValueFormatted => Value switch
	{
		decimal d => d.ToString(PercentScaleFormat, NumericUtility.InvariantCultureInfo),
		int i => TradeApp.Core.Utils.TextUtility.ScaleToText(i),
		_ => Value?.ToString() ?? string.Empty,
	};

	public DOMScaleValueViewModel(object? value, bool isChecked)
	{
		Value = value;
		IsChecked = isChecked;
	}
}
