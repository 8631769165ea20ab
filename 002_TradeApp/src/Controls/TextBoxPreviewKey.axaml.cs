/*
 * Key-down events go to subscribers of OnPreviewKeyDown instead of the normal TextBox handling,
 * and the control keeps the plain TextBox look.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace TradeApp.Controls
{
    public partial class TextBoxPreviewKey : TextBox
    {
        public TextBoxPreviewKey()
        {
            InitializeComponent();
        }
        public event EventHandler<KeyEventArgs> OnPreviewKeyDown;

        /// <summary>
        /// Without this override the derived type would get its own style key and miss TextBox
        /// themes.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);
        protected override void OnKeyDown(KeyEventArgs e)
		{
			// When any handler is attached, base.OnKeyDown is skipped, so the TextBox's own key
			// handling does not run for that event.
			if (OnPreviewKeyDown != null)
			{
				OnPreviewKeyDown(this, e);
			}
			else
			{
				base.OnKeyDown(e);
			}
		}
    }
}
