/*
 * Holds one volume preset for binding, with its order, a USD flag, an amount and active/locked
 * flags. Setting Value also recomputes the two long forms with Symbol.GetLong, using the stored
 * quantity and price decimal counts, and then raises change notification. Clone copies the decimal
 * counts and long forms directly.
 */
#nullable enable
using System;
using Newtonsoft.Json;
using TradeApp.ViewModels;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem
{
	internal sealed class Volume : ViewModelBase, ICloneable
	{
		private bool isUSD;
		private decimal value;
		private bool isActive;
		private bool isLocked;
		private byte symbolQuantityDecimals;
		private byte symbolPriceDecimals;

		[JsonConstructor]
		public Volume(int order, bool isUSD, decimal value, bool isActive, bool isLocked = false)
		{
			// At this point both decimal counts are still 0, so the long forms are computed with 0
			// decimals.
			this.Value = value;
			this.IsUSD = isUSD;
			this.Order = order;
			this.IsActive = isActive;
			this.IsLocked = isLocked;
		}

		public int Order { get; set; }

		public bool IsUSD
		{
			get { return isUSD; }
			set { RaiseAndSetIfChanged(ref isUSD, value); }
		}

		public decimal? Value
		{
			get { return value; }
			set
			{
				// A null assignment never equals the stored decimal, so it stores 0 and raises a
				// change each time, even when the stored value is already 0.
				if (this.value != value)
				{
					this.value = value.GetValueOrDefault();

					QuantityLong = Symbol.GetLong(this.value, symbolQuantityDecimals);
					PriceLong = Symbol.GetLong(this.value, symbolPriceDecimals);

					RaisePropertyChanged();
				}
			}
		}

		[JsonIgnore]
		public long QuantityLong { get; private set; }

		[JsonIgnore]
		public long PriceLong { get; private set; }

		public bool IsActive
		{
			get { return isActive; }
			set { RaiseAndSetIfChanged(ref isActive, value); }
		}

		public bool IsLocked
		{
			get { return isLocked; }
			set { RaiseAndSetIfChanged(ref isLocked, value); }
		}

		/// <summary>
		/// The preset as the DOM's volume editor sets it: the amount and whether it is in USD.
		/// <paramref name="symbol"/> names the DOM's symbol, whose own settings hold the preset.
		/// </summary>
		public void UpdateVolumeValue(decimal value, bool isUSD, string symbol)
		{
			// IsUSD is set first, so handlers reacting to the Value change see the new flag.
			IsUSD = isUSD;
			Value = value;
		}

		public object Clone()
		{
			// The getter always wraps the non-null backing field, so unwrapping Value does not
			// throw.
			var clone = new Volume(Order, IsUSD, Value!.Value, IsActive, IsLocked);
			clone.symbolPriceDecimals = symbolPriceDecimals;
			clone.symbolQuantityDecimals = symbolQuantityDecimals;
			// The constructor computed the long forms with zero decimals; these lines overwrite
			// them with the source's values.
			clone.QuantityLong = QuantityLong;
			clone.PriceLong = PriceLong;
			return clone;
		}
	}
}
