/*
 * Keeps a tab group document in step with a chosen symbol group and with a chosen link sender. The
 * constructor subscribes to the bus and starts a background loop that drains the Messages channel.
 * Symbol link messages from the sender picked in LinkedSenderID switch Settings.GroupName on the
 * UI thread and ask the DockFactory to rebuild the group. GetLinkMenuItem builds the menu where
 * the user picks that sender, AddLinkSenderIDCommand stores the choice, and SaveToDB and
 * LoadFromDB persist it. The groups selector popup edits a TabGroupConfig that is applied when the
 * popup hides, and Dispose cancels the loop and unsubscribes from the bus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TradeApp.Controls;
using TradeApp.Controls.Docking;
using TradeApp.Controls.DOM;
using TradeApp.Controls.GroupsSelector;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Docking;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.ViewModels.Controls.GroupsSelector;
using TradeApp.Windows.DOM.Messages;

namespace TradeApp.ViewModels.Docking.Documents
{
    /// <summary>
    /// Tab group view model
    /// </summary>
    internal sealed class TabGroupViewModel : TabDocumentViewModel, ILinkListener, IBusListener, IDisposable
    {
        #region private fields

        /// <summary>
        /// One selector view model serves every popup this tab opens. InitMenu rebinds it to each
        /// new control, and Dispose disposes it.
        /// </summary>
        private GroupsSelectorViewModel _groupsSelectorViewModel;

        /// <summary>
        /// Cancels the LinkIDChanged loop. The loop disposes it and sets it to null when it ends,
        /// so it is null from then on.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        private bool _isDisposed;

        private TabGroupConfig _settings;

        /// <summary>
        /// ID of the sender whose symbol messages drive this group. Empty means no linking, and
        /// LinkUtility.ActiveWindowID means following the active window.
        /// </summary>
        private string _linkedSenderID;

        private ReactiveCommand<string, Unit> _addLinkSenderIDCommand;

        /// <summary>
        /// Read only by LinkIDChanged, which acts only on SymbolLinkMessage values whose sender is
        /// an ILinkSender.
        /// </summary>
        private Channel<BusMessage> _messages;

        private Channel<Ticker> _tickerMessages;

        private Channel<Tick> _ticksMessages;

        private long _conditionHash = long.MaxValue;

        private long _additionalConditionHash = long.MaxValue;
        #endregion

        #region public fields

        public TabGroupConfig Settings { get => _settings; private set => _settings = value ; }
        public string LinkedSenderID { get => _linkedSenderID; set => _linkedSenderID = value; }
        public ReactiveCommand<string, Unit> AddLinkSenderIDCommand { get => _addLinkSenderIDCommand; set => _addLinkSenderIDCommand = value; }
        public Channel<BusMessage> Messages { get => _messages; set => _messages = value; }
        public Channel<Ticker> TickerMessages { get => _tickerMessages; set => _tickerMessages = value; }
        public Channel<Tick> TickMessages { get => _ticksMessages; set => _ticksMessages = value; }
        public long ConditionHash { get => _conditionHash; set => _conditionHash = value; }
        public long AdditionalConditionHash { get => _additionalConditionHash; set => _additionalConditionHash = value; }

        #endregion

        #region internal fields

        internal GroupsSelectorViewModel GroupsSelectorViewModel { get => _groupsSelectorViewModel; private set => _groupsSelectorViewModel = value; }

        /// <summary>
        /// Key for this tab's groups selector popup when it is shown; for example, Id "7" gives
        /// "GroupsSelector7".
        /// </summary>
        internal string GroupsSelectorId => "GroupsSelector" + Id;

        /// <summary>
        /// Null when AlertTab is not a TabGroupStripItemControl, so every use below checks for null
        /// first.
        /// </summary>
        private TabGroupStripItemControl Tab => AlertTab as TabGroupStripItemControl;
        #endregion

        #region constructor / destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public TabGroupViewModel()
        {
            _linkedSenderID = string.Empty;
            _conditionHash = long.MaxValue;
            _additionalConditionHash = long.MaxValue;

            // Settings and the selector view model both receive this instance as their owner
            // before the bus listener is set up.
            Settings = new TabGroupConfig(this);
            GroupsSelectorViewModel = new GroupsSelectorViewModel(this);

            (this as IBusListener).InitListener();

            ProgramCore.BusService.Subscribe(this);

            AddLinkSenderIDCommand = ReactiveCommand.Create<string>(ExecAddLinkSenderID);

            _tokenSource = new CancellationTokenSource();
            // The task is discarded rather than awaited; it ends when Dispose cancels the token or
            // when the Messages reader completes.
            _ = Task.Run(LinkIDChanged, _tokenSource.Token);
        }
        #endregion

        #region public / internal methods

        /// <summary>
        /// Returns menu item
        /// </summary>
        /// <param name="classType"></param>
        /// <returns></returns>
        public ContextMenuRoot GetLinkMenuItem(string classType = "")
        {
            // The root menu holds two fixed items first, then one submenu per grouped sender type,
            // then the single-item senders.
            ContextMenuRoot result = new ContextMenuRoot
            {
                Tag = "LinkToWindow",
                RootText = { Text = ProgramCore.Localizer["LinkToWindow"] }
            };

            // The same classType is added to every control created here, so the caller can style
            // the whole menu tree with one class.
            result.Classes.Add(classType);

            ContextMenuItem noLinkingItem = new ContextMenuItem()
            {
                ItemText = { Text = ProgramCore.Localizer["NoLinking"] }
            };

            noLinkingItem.Classes.Add(classType);
            // "No linking" is checked when LinkedSenderID is null or whitespace; the other items
            // are checked only on an ordinal ID match.
            noLinkingItem.IconPath.Data = string.IsNullOrWhiteSpace(LinkedSenderID) ? (Geometry)PathsProvider.GetPath(@"check") : null;

            noLinkingItem.Command = AddLinkSenderIDCommand;
            // An empty parameter makes ExecAddLinkSenderID clear the link and return without
            // messaging any sender.
            noLinkingItem.CommandParameter = string.Empty;

            result.Controls.Add(noLinkingItem);

            ContextMenuItem linkToActiveWindowItem = new ContextMenuItem()
            {
                ItemText = { Text = ProgramCore.Localizer["LinkToActiveWindow"] }
            };

            linkToActiveWindowItem.Classes.Add(classType);
            linkToActiveWindowItem.IconPath.Data = string.Equals(LinkedSenderID, LinkUtility.ActiveWindowID, StringComparison.Ordinal) ? (Geometry)PathsProvider.GetPath(@"check") : null;

            linkToActiveWindowItem.Command = AddLinkSenderIDCommand!;
            linkToActiveWindowItem.CommandParameter = LinkUtility.ActiveWindowID;

            result.Controls.Add(linkToActiveWindowItem);

            // The sender list is fetched again on every call, so the menu shows the senders that
            // exist when it is built.
            List<ILinkSender> senders = ProgramCore.DockingManager.GetLinkSenders();

            if (senders.Count != 0)
            {
                Dictionary<Type, List<Control>> groupedItems = [];
                List<Control> singleItems = [];

                foreach (ILinkSender sender in senders)
                {
                    // External API servers are left out unless the general configuration allows
                    // external linking.
                    if (sender is ExternalApiServer && ProgramCore.ConfigManager.General.AllowExternaLinking == false)
                    {
                        continue;
                    }

                    Control item;

                    // DOM senders show base and quote asset titles, the symbol type label and the
                    // connection colour instead of SenderName.
                    if (sender is DomViewModel domVM)
                    {
                        DOMLinkerContextMenuItem domLinkerItem = new DOMLinkerContextMenuItem()
                        {
                            TabBaseAssetTitle = { Text = domVM.TabBaseAssetTitle },
                            TabQuoteAssetTitle = { Text = domVM.TabQuoteAssetTitle },
                            SymbolTypeTitle = { Text = domVM.Symbol?.Type.GetLabel() },
                            ConnectionColor = { Background = domVM.ConnectionColor }
                        };

                        domLinkerItem.Classes.Add(classType);
                        domLinkerItem.IconPath.Data = string.Equals(sender.SenderID, LinkedSenderID, StringComparison.Ordinal) ? (Geometry)PathsProvider.GetPath(@"check") : null;

                        domLinkerItem.Command = AddLinkSenderIDCommand!;
                        domLinkerItem.CommandParameter = sender.SenderID;

                        // The Tag carries the sender so that the hover handlers can read it back
                        // and highlight it.
                        domLinkerItem.Tag = sender;

                        item = domLinkerItem;
                    }
                    else
                    {
                        ContextMenuItem standardItem = new ContextMenuItem
                        {
                            ItemText = { Text = (sender as ILinkSender)!.SenderName }
                        };

                        standardItem.Classes.Add(classType);
                        standardItem.IconPath.Data = string.Equals(sender.SenderID, LinkedSenderID, StringComparison.Ordinal) ? (Geometry)PathsProvider.GetPath(@"check") : null;

                        standardItem.Command = AddLinkSenderIDCommand!;
                        standardItem.CommandParameter = sender.SenderID;

                        standardItem.Tag = sender;

                        item = standardItem;
                    }

                    item.PointerEntered += OnSenderMouseEnter;
                    item.PointerExited += OnSenderMouseLeave;
                    // When the item leaves the visual tree, OnSenderDetachedFromVisualTree removes
                    // all three handlers again.
                    item.DetachedFromVisualTree += OnSenderDetachedFromVisualTree;

                    // Single-item senders go straight into the root; the rest are grouped by
                    // runtime type. Example: two senders of one type plus one single-item sender
                    // give one submenu with two entries and one top-level entry.
                    if (((ILinkSender)sender).IsSingleItem)
                    {
                        singleItems.Add(item);
                    }
                    else
                    {
                        Type type = sender.GetType();

                        if (!groupedItems.TryGetValue(type, out List<Control> items))
                        {
                            items = new List<Control>();
                            groupedItems.Add(type, items);
                        }

                        items.Add(item);
                    }
                }

                foreach (var kvp in groupedItems)
                {
                    // The submenu title is localized using the type's short name as the key, for
                    // example "DomViewModel" for DOM senders.
                    ContextMenuRoot groupMenu = new ContextMenuRoot()
                    {
                        RootText = { Text = ProgramCore.Localizer[kvp.Key.Name] }
                    };

                    groupMenu.Classes.Add(classType);

                    groupMenu.Controls.AddRange(kvp.Value);
                    result.Controls.Add(groupMenu);
                }

                // Single items are appended after all the submenus, so they always come last in
                // the menu.
                foreach (Control singleItem in singleItems)
                {
                    result.Controls.Add(singleItem);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true if sender is receiving by listener
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        public bool IsSenderReceiving(IBusSender sender)
        {
            // Every bus sender is accepted here; the filtering happens in LinkIDChanged.
            return true;
        }

        /// <summary>
        /// Disposing of the instance
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return at once. The flag is set before any cleanup, so a failure
            // partway through does not lead to a second attempt.
            if (_isDisposed)
            {
                return;
            }

            try
            {
                _isDisposed = true;

                // Cancelling ends the wait in LinkIDChanged, whose finally block then disposes the
                // token source.
                _tokenSource?.Cancel();

                ProgramCore.BusService.UnSubscribe(this);

                GroupsSelectorViewModel.Dispose();
            }
            catch (Exception ex)
            {
                // Cleanup errors are logged rather than rethrown.
                ProgramCore.LogManager.Logging(AppNotification.DisposeException, ex);
            }
        }
        #endregion

        #region public / internal methods

        internal void OpenGroupsSelector(Point point)
        {
            // Uses the strip tab as the anchor. When Tab is null, the overload below returns
            // without showing anything.
            OpenGroupsSelector(Tab, point);
        }

        internal void OpenGroupsSelector(Visual visualControl, Point point, string titleFilter = null)
        {
            // TitleFilter is updated even when no popup is shown. The filter is trimmed and passed
            // through UsdtSuffixRegex, and a null filter stays null.
            GroupsSelectorViewModel.TitleFilter = titleFilter is null ? null : GroupsSelectorControl.UsdtSuffixRegex.Replace(titleFilter.Trim(), string.Empty);

            if (visualControl == null)
            {
                return;
            }

            // InitMenu is passed as the builder for the popup window, which is identified by
            // GroupsSelectorId.
            ProgramCore.ContextMenuManager.ShowContextMenu(InitMenu, visualControl, point, GroupsSelectorId);
        }

        internal void OpenGroupsSelector()
        {
            if (Tab == null)
            {
                return;
            }

            // Delegates to the strip tab's own opener and does nothing when there is no such tab.
            Tab.OpenGroupSelector();
        }

        internal void UpdateTabGroup(string groupName)
        {
            if (Factory is not DockFactory factory)
            {
                return;
            }

            // The comparison ignores case, so switching from "BTC" to "btc" causes no rebuild.
            if (string.Equals(groupName, Settings.GroupName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Settings.GroupName = groupName;

            factory.UpdateTabGroup(this, false);
        }

        internal void UpdateTabGroup(TabGroupConfig config)
        {
            if (Factory is not DockFactory factory)
            {
                return;
            }

            // The config is passed to TabGroupConfig.ChangeDefault and copied into this tab's
            // Settings before the factory rebuilds the group.
            TabGroupConfig.ChangeDefault(config);

            Settings.CopyFrom(config);
            factory.UpdateTabGroup(this, false);
        }

        internal void ChangeScalePrice(object scalePrice, DOMScalesViewMode scaleMode)
        {
            // Covers all window documents the factory finds for this tab; documents that are not
            // DOMs are skipped.
            List<WindowDocument> doms = DockFactory.FindAllWindowDocuments(this);

            foreach (WindowDocument doc in doms)
            {
                if (doc is not DomViewModel domVM)
                {
                    continue;
                }

                // For each DOM, the scale mode is set first, then the price change is applied,
                // then a centring message is sent.
                domVM.UserSettings.ScalesViewMode = scaleMode;

                domVM.ChangeScalePrice(scalePrice, true, true, false);

                // The DOM is passed as both sender and listener, so the centring message is aimed
                // at that same DOM.
                ProgramCore.BusService.SendMessage(domVM, domVM as IBusListener, new DomCenteringMessage());
            }
        }

        internal void SaveToDB(LayoutDBContext context)
        {
            // The key looks like
            // "TradeApp.ViewModels.Docking.Documents.TabGroupViewModel.5.LinkedSenderID" for Id
            // "5". A null ID is stored as empty.
            context.Add(new DBSettingItem(GetAttachedPropertyKey("LinkedSenderID"), LinkedSenderID ?? string.Empty));

            Settings.SaveToDB(context);
        }

        internal void LoadFromDB(LayoutDBContext context)
        {
            DBSettingItem linkedSenderIDSetting = context.Find<DBSettingItem>(GetAttachedPropertyKey("LinkedSenderID"));

            // A missing key loads as empty, which means no linking.
            LinkedSenderID = linkedSenderIDSetting is not null ? linkedSenderIDSetting.Data : string.Empty;

            Settings.LoadFromDB(context);
        }

        internal override void SetAlertedState()
        {
            // The tab that is currently active is never marked as alerted.
            if (ProgramCore.DockingManager.CheckActiveTabDocument(this))
            {
                return;
            }

            Tab?.SetAlertedState();
        }

        internal override void ResetAlertedState()
        {
            Tab?.ResetAlertedState();
        }
        #endregion

        #region private methods
        
        private async Task LinkIDChanged()
        {
            try
            {
                // The outer loop waits for data. It exits when the reader reports no more data, or
                // when cancellation throws the OperationCanceledException caught below. The inner
                // loop then drains every message already queued.
                while (_tokenSource is not null && await Messages.Reader.WaitToReadAsync(_tokenSource.Token).ConfigureAwait(false))
                {
                    while (Messages.Reader.TryRead(out BusMessage msg))
                    {
                        if (msg is null)
                        {
                            continue;
                        }

                        if (msg.Sender is not ILinkSender sender)
                        {
                            continue;
                        }

                        object value = msg.Value;

                        // CheckLinkSenderID decides whether this sender matches the current
                        // LinkedSenderID, taking into account whether the message came from the
                        // active window. LinkedSenderID is read per message, so a new choice
                        // applies from the next message on.
                        if (value is not SymbolLinkMessage symMsg || LinkUtility.CheckLinkSenderID(LinkedSenderID, sender.SenderID, symMsg.IsRaisedByActiveWindow) == false)
                        {
                            continue;
                        }

                        // Settings and the factory are changed only on the UI thread. Each posted
                        // lambda captures its own symMsg.
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (Factory is DockFactory factory)
                            {
                                // An empty group name is ignored. The comparison here is ordinal,
                                // so "BTC" versus "btc" does trigger a rebuild, unlike
                                // UpdateTabGroup(string).
                                if (string.IsNullOrWhiteSpace(symMsg.Symbol.GroupName) == false
                                && string.Equals(Settings.GroupName, symMsg.Symbol.GroupName, StringComparison.Ordinal) == false)
                                {
                                    Settings.GroupName = symMsg.Symbol.GroupName;
                                    factory.UpdateTabGroup(this, false);
                                }
                            }
                        });
                    }
                }
            }
            catch (OperationCanceledException) { /* Task canceled */ }
            finally
            {
                // Whichever way the loop ends, the token source is disposed and cleared, so a
                // later Dispose finds null and skips Cancel.
                _tokenSource?.Dispose();
                _tokenSource = null;
            }
        }

        private string GetAttachedPropertyKey(string localKey)
        {
            // Type.ToString gives the full type name, so keys are unique per tab Id and per local
            // key.
            return $"{typeof(TabGroupViewModel)}.{Id}.{localKey}";
        }

        private ContextMenuWindow InitMenu(string title)
        {
            GroupsSelectorControl groupsSelector = new();

            // The shared view model is rebound to the new control each time the popup is built.
            GroupsSelectorViewModel.UpdateOwner(groupsSelector);
            groupsSelector.DataContext = GroupsSelectorViewModel;

            ContextMenuWindow menuWindow = new ContextMenuWindow([groupsSelector], title)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                AllowVerticalResizing = true,
                SizeToContent = SizeToContent.Width,
                Height = ProgramCore.ConfigManager.General.GroupSymbolsSelectorHeight,
                MinHeight = 260,
            };

            menuWindow.SetZeroPadding();
            // Both handlers are removed again in OnMenuWindowClosed, so a hidden window stops
            // calling into this view model.
            menuWindow.Opened += OnMenuWindowOpened;
            menuWindow.OnHide += OnMenuWindowClosed;

            return menuWindow;
        }

        private void OnMenuWindowClosed(object sender, RoutedEventArgs e)
        {
            ContextMenuWindow menu = (ContextMenuWindow)sender;

            menu.Opened -= OnMenuWindowOpened;
            menu.OnHide -= OnMenuWindowClosed;

            // Changes are applied only when the user actually changed something and a config
            // exists. A selected group's name overrides the config's group name before
            // UpdateTabGroup applies the whole config.
            if (GroupsSelectorViewModel.HasUserChanges && GroupsSelectorViewModel.TabGroupConfig is not null)
            {
                if (GroupsSelectorViewModel.SelectedGroup is not null)
                {
                    GroupsSelectorViewModel.TabGroupConfig.GroupName = GroupsSelectorViewModel.SelectedGroup.GroupName;
                }

                UpdateTabGroup(GroupsSelectorViewModel.TabGroupConfig);
            }
        }

        private void OnMenuWindowOpened(object sender, EventArgs e)
        {
            // Finds the selector control that InitMenu placed in the panel and lets it prepare
            // itself on open.
            GroupsSelectorControl groupsSelector = (GroupsSelectorControl)((ContextMenuWindow)sender).ControlsPanel.Children.FirstOrDefault(item => item is GroupsSelectorControl);
            groupsSelector!.OnOpen();
        }

        private void OnSenderDetachedFromVisualTree(object sender, VisualTreeAttachmentEventArgs e)
        {
            if (sender is not Control control)
            {
                return;
            }

            control.PointerEntered -= OnSenderMouseEnter;
            control.PointerExited -= OnSenderMouseLeave;
            control.DetachedFromVisualTree -= OnSenderDetachedFromVisualTree;
        }

        private void OnSenderMouseEnter(object sender, PointerEventArgs e)
        {
            if (((sender as Avalonia.Controls.Control)?.Tag is ILinkSender senderItem) == false)
            {
                return;
            }

            var ownerTabWindowDocument = DockFactory.FindOwner<TabDocumentViewModel>(this);
            var ownerSenderTabWindowDocument = DockFactory.FindOwner<TabDocumentViewModel>(senderItem as Dock.Model.Core.IDockable);

            // When the sender lives in a different tab document, that document's tab header is
            // highlighted too, so the user can find it. When both share an owner, only the sender
            // is highlighted.
            if (ownerTabWindowDocument != ownerSenderTabWindowDocument)
            {
                ownerSenderTabWindowDocument?.AlertTab?.HighlightTab(true);
                senderItem.Highlight(true);
                return;
            }

            senderItem.Highlight(true);
        }

        private void OnSenderMouseLeave(object sender, PointerEventArgs e)
        {
            if (((sender as Avalonia.Controls.Control)?.Tag is ILinkSender senderItem) == false)
            {
                return;
            }

            var ownerTabWindowDocument = DockFactory.FindOwner<TabDocumentViewModel>(this);
            var ownerSenderTabWindowDocument = DockFactory.FindOwner<TabDocumentViewModel>(senderItem as Dock.Model.Core.IDockable);

            // Mirrors OnSenderMouseEnter and clears the same highlights it set.
            if (ownerTabWindowDocument != ownerSenderTabWindowDocument)
            {
                ownerSenderTabWindowDocument?.AlertTab?.HighlightTab(false);
                senderItem.Highlight(false);
                return;
            }

            senderItem.Highlight(false);
        }

        private void ExecAddLinkSenderID(string param)
        {
            // The value is stored before any checks, so empty and active-window choices are kept
            // as well.
            LinkedSenderID = param;

            if (string.IsNullOrWhiteSpace(param))
            {
                return;
            }

            if (string.Equals(param, LinkUtility.ActiveWindowID, StringComparison.Ordinal))
            {
                return;
            }

            // The sender is looked up by ordinal ID and asked to send its link message now. An ID
            // that matches no sender sends nothing.
            ProgramCore.DockingManager.GetLinkSenders().
                Find(item => string.Equals(item.SenderID, param, StringComparison.Ordinal))?.SendLinkMessage(false, false);
        }
        #endregion
    }
}
