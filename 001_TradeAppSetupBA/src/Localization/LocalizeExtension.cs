/*
 * Binds a target one-way to Localizer.Instance's indexer for key name, refreshing when Localizer
 * raises PropertyChanged.
 */
namespace TradeApp.Setup.BA.Localization
{
    using System.Windows.Data;

    internal sealed class LocalizeExtension : Binding
    {
        public LocalizeExtension(string name) : base("[" + name + "]")
        {
            Mode = BindingMode.OneWay;
            Source = Localizer.Instance;
        }
    }
}
