/*
 * The user control exposes four styled properties (Text, IsChecked, ToolTip and IsToggleEnabled)
 * that can be set from markup, bound or styled, and are read back through the CLR wrappers below.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace TradeApp.Controls
{
    public partial class ToggleSwitchExtended : UserControl
    {
        public static readonly StyledProperty<string> TextProperty =	AvaloniaProperty.Register<ToggleSwitchExtended, string>(nameof(Text));
		/// <summary>
		/// Binding two-way by default lets a user's toggle write back to the bound source without
		/// the binding having to state Mode=TwoWay.
		/// </summary>
		public static readonly StyledProperty<bool> IsCheckedProperty = AvaloniaProperty.Register<ToggleSwitchExtended, bool>(nameof(IsChecked), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
		public static readonly StyledProperty<string> ToolTipProperty = AvaloniaProperty.Register<ToggleSwitchExtended, string>(nameof(ToolTip));
		/// <summary>
		/// The default is true, so the toggle is enabled unless a value is set.
		/// </summary>
		public static readonly StyledProperty<bool> IsToggleEnabledProperty = AvaloniaProperty.Register<ToggleSwitchExtended, bool>(nameof(IsToggleEnabled), true);

		public string Text
		{
			get { return GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}
		public bool IsChecked
		{
			get { return GetValue(IsCheckedProperty); }
			set { SetValue(IsCheckedProperty, value); }
		}
		public string ToolTip
		{
			get { return GetValue(ToolTipProperty); }
			set { SetValue(ToolTipProperty, value); }
		}
		public bool IsToggleEnabled
		{
			get { return GetValue(IsToggleEnabledProperty); }
			set { SetValue(IsToggleEnabledProperty, value); }
		}

		public ToggleSwitchExtended()
        {
            InitializeComponent();
        }
    }
}
