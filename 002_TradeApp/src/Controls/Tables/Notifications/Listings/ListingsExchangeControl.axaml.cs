/*
 * Avalonia user control that, when removed from the visual tree, passes the global settings save
 * to a deferred executor.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.Tables.Notifications.Listings;

public partial class ListingsExchangeControl : UserControl
{
   /// <summary>
   /// Static, so all instances of this control share one executor.
   /// </summary>
   private static readonly DeferredExecutor DeferredRunner = new(2000);

   public ListingsExchangeControl()
   {
      InitializeComponent();
   }

   protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
   {
      base.OnDetachedFromVisualTree(e);
      DeferredRunner.Execute(ConfigManager.SaveGlobalSettingsToDB);
   }
}
