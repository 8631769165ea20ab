/*
 * Shows transient notification windows over a host window or a dockable control, one queued
 * notification per pass on the UI thread. Show enqueues and posts HandleNotificationQueue, which
 * waits while the host is hidden, caps the visible pool at five by closing the oldest, creates a
 * window, adds it to the pool and closes it when its expiration runs out. Both pools are guarded
 * by one reader-writer lock, and a window's index in the visible pool is its stacking slot for
 * UpdatePositions. Hiding moves symbol alerts into a second pool so a later call can close them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Windows;

namespace TradeApp.Core.UserNotifications;

public sealed class UserNotificationsManager : IDisposable
{
    /// <summary>
    /// Each notification is wrapped in a StrongBox so DequeueUserNotification can clear the box's
    /// reference once the item is taken out.
    /// </summary>
    private readonly ConcurrentQueue<StrongBox<UserNotification>> _notificationQueue;
    private readonly List<NotificationWindow> _notificationPool;
    /// <summary>
    /// Symbol alert windows hidden by HideNotifications wait here until CloseNotifications closes
    /// them.
    /// </summary>
    private readonly List<NotificationWindow> _alertNotificationPool;
    /// <summary>
    /// Only one of _window and _control is set, depending on the constructor; visibility checks and
    /// window creation branch on which one.
    /// </summary>
    private readonly Window? _window;
    private readonly INotifiableControl? _control;
    /// <summary>
    /// Built with the default recursion policy, so a thread holding the write lock cannot also take
    /// the read lock; UpdatePositions is therefore always called after the write lock is released.
    /// </summary>
    private readonly ReaderWriterLockSlim _poolLock;

    internal UserNotificationsManager(Window windowHost)
    {
        _notificationQueue = new ConcurrentQueue<StrongBox<UserNotification>>();
        _notificationPool = new List<NotificationWindow>();
        _alertNotificationPool = new List<NotificationWindow>();
        _poolLock = new ReaderWriterLockSlim();
        _window = windowHost;

        _window.PositionChanged += window_PositionChanged;
        _window.PropertyChanged += window_PropertyChanged;
    }

    internal UserNotificationsManager(INotifiableControl controlHost)
    {
        _notificationQueue = new ConcurrentQueue<StrongBox<UserNotification>>();
        _notificationPool = new List<NotificationWindow>();
        _alertNotificationPool = new List<NotificationWindow>();
        _poolLock = new ReaderWriterLockSlim();
        _control = controlHost;

        _control.Control.PropertyChanged += control_PropertyChanged;
    }

    public void Dispose()
    {
        if (_window is not null)
        {
            _window.PositionChanged -= window_PositionChanged;
            _window.PropertyChanged -= window_PropertyChanged;
        }
        else if (_control is not null)
            _control.Control.PropertyChanged -= control_PropertyChanged;

        // Queued notifications are dropped, so a handler polling for a hidden host stops.
        _notificationQueue.Clear();
        _poolLock.Dispose();
        GC.SuppressFinalize(this);
    }

    internal void Show(UserNotification notification)
    {
        _notificationQueue.Enqueue(new StrongBox<UserNotification>(notification));
        // Show may run on any thread: the queue is concurrent and the processing is posted to the
        // UI thread. Each posted pass shows at most one notification.
        Dispatcher.UIThread.Post(HandleNotificationQueue);
    }

    internal void HideShowingNotification()
    {
        Dispatcher.UIThread.Post(HideNotifications);
    }

    internal void CloseHiddenNotifications()
    {
        Dispatcher.UIThread.Post(CloseNotifications);
    }

    internal void CloseAlertsBySymbol(Symbol symbol)
    {
        Dispatcher.UIThread.Post((() =>
        {
            _poolLock.EnterWriteLock();
            try
            {
                // Walks backwards so that RemoveAt does not shift items that have not been visited
                // yet.
                for (var i = _notificationPool.Count - 1; i >= 0; i--)
                {
                    var item = _notificationPool[i];
                    if (symbol.Equals(item.Symbol))
                    {
                        item.Close();
                        _notificationPool.RemoveAt(i);
                    }
                }
            }
            finally
            {
                _poolLock.ExitWriteLock();
            }

            // Runs after ExitWriteLock, because UpdatePositions takes the read lock.
            UpdatePositions();
        }));
    }

    private void UpdatePositions()
    {
        _poolLock.EnterReadLock();
        try
        {
            for (var i = 0; i < _notificationPool.Count; i++)
            {
                // The pool index is the slot, so after a removal the remaining windows move down
                // to close the gap.
                _notificationPool[i].UpdatePosition(i);
            }
        }
        finally
        {
            _poolLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Declared async void because it is posted as a plain callback. It is also re-run after an
    /// expiration close and after clicks, which drains the queue one item at a time.
    /// </summary>
    private async void HandleNotificationQueue()
    {
        if (_notificationQueue.IsEmpty) return;

        // While the host is hidden, the notification stays queued and the handler polls again
        // after a short delay. It keeps polling only while the queue still has items.
        if (!IsHostVisible())
        {
            DispatcherTimer.RunOnce(HandleNotificationQueue, TimeSpan.FromMilliseconds(250));
            return;
        }

        // Null when another pass has already emptied the queue.
        var notification = DequeueUserNotification();
        if (notification is null) return;

        // With five windows showing, the oldest is closed first, so at most five are shown
        // together.
        LimitPoolCount();

        var notificationWindow = _control is null ? new NotificationWindow(_window, notification) : new NotificationWindow(_control, notification);
        
        AddIntoPool(notificationWindow, notification);

        // With a window host, the notification is owned by that window, and it is shown only while
        // the window is visible.
        if (_window is null)
            notificationWindow.Show();
        else if (_window.IsVisible)
            notificationWindow.Show(_window);

        // Continues on the UI thread, so the expiration close touches the window and the pool from
        // that thread.
        await ClosingTask(notificationWindow, notification).ConfigureAwait(true);
    }

    private async Task ClosingTask(NotificationWindow notificationWindow, UserNotification notification)
    {
        // A zero expiration keeps the window open until a click, the five-window cap or a hide or
        // close call removes it. For example, with 5 seconds the window closes after 5 seconds and
        // the next queued item is posted.
        if (notification.Expiration != TimeSpan.Zero)
        {
            await Task.Delay(notification.Expiration).ConfigureAwait(true);
            
            //Notification can be closed before by others
            if (!notificationWindow.IsClosed)
            {
                notificationWindow.Close();
                RemoveFromPool(notificationWindow);

                // The freed slot lets the next queued notification show.
                Dispatcher.UIThread.Post(HandleNotificationQueue);
            }
        }
    }

    private void AddIntoPool(NotificationWindow notificationWindow, UserNotification notification)
    {
        _poolLock.EnterWriteLock();
        try
        {
            // The index is the pool count before the add, so it fixes the slot used when the
            // window opens. For example, with two windows pooled, the new one opens in slot 2.
            AttachWindowEvents(notificationWindow, notification, _notificationPool.Count);
            _notificationPool.Add(notificationWindow);
        }
        finally
        {
            _poolLock.ExitWriteLock();
        }
    }

    private UserNotification? DequeueUserNotification()
    {
        if (_notificationQueue.IsEmpty) return null;

        if (!_notificationQueue.TryDequeue(out var box) || box is null) return null;

        var notification = box.Value;
        // Clearing the box drops its reference to the notification.
        box.Value = null;
        return notification;
    }

    private void LimitPoolCount()
    {
        NotificationWindow? firstWindow;

        _poolLock.EnterReadLock();
        try
        {
            // Only an exact count of five triggers a close; since every add is preceded by this
            // check, the pool never grows past five. For example, with 5 pooled, slot 0 is closed,
            // leaving 4, and the new window makes 5 again.
            firstWindow = _notificationPool.Count == 5 ? _notificationPool[0] : null;
        }
        finally
        {
            _poolLock.ExitReadLock();
        }

        // The close happens after the read lock is released, because RemoveFromPool takes the
        // write lock.
        if (firstWindow is not null)
        {
            firstWindow.Close();
            RemoveFromPool(firstWindow);
        }
    }

    private bool IsHostVisible()
    {
        // A control host counts as hidden while its Dockable is null.
        if (_control is not null && _control.Dockable is null) return false;
        if (_window is not null && !_window.IsVisible) return false;

        return true;
    }

    private void AttachWindowEvents(NotificationWindow notificationWindow, UserNotification notification, int index)
    {
        // The handlers are declared null first so that closedHandler can refer to all five, itself
        // included, to unsubscribe them.
        EventHandler? openedHandler = null;
        EventHandler? closedHandler = null;
        EventHandler<PointerPressedEventArgs>? notificationWindowPress = null;
        EventHandler? linkClickedHandler = null;
        EventHandler<PointerReleasedEventArgs>? notificationWindowRelease = null;

        openedHandler = (_, _) => notificationWindow.UpdatePosition(index);

        // When the window closes, it runs the OnClose callback and detaches every handler, so the
        // window keeps no closures alive.
        closedHandler = (_, _) =>
        {
            notification.OnClose?.Invoke();

            notificationWindow.Opened -= openedHandler;
            notificationWindow.Closed -= closedHandler;
            notificationWindow.PointerPressed -= notificationWindowPress;
            notificationWindow.LinkClicked -= linkClickedHandler;
            notificationWindow.PointerReleased -= notificationWindowRelease;
        };

        // A press runs OnClick, asks the docking manager to hide all notifications, then processes
        // the next queued item.
        notificationWindowPress = (_, _) =>
        {
            notification.OnClick?.Invoke();

            ProgramCore.BusService.SendMessage(ProgramCore.DockingManager, ProgramCore.DockingManager, new HideAllNotificationMessage());
            
            HandleNotificationQueue();
        };

        linkClickedHandler = (_, _) =>
        {
            ProgramCore.BusService.SendMessage(ProgramCore.DockingManager, ProgramCore.DockingManager, new HideAllNotificationMessage());
            
            HandleNotificationQueue();
        };

        // Releasing the pointer on a symbol alert also asks for hidden notifications to be closed.
        notificationWindowRelease = (_, _) =>
        {
            if (notificationWindow.Symbol is not null)
                ProgramCore.BusService.SendMessage(ProgramCore.DockingManager, ProgramCore.DockingManager, new CloseHiddenNotificationMessage());

            HandleNotificationQueue();
        };

        notificationWindow.Opened += openedHandler;
        notificationWindow.Closed += closedHandler;
        notificationWindow.PointerPressed += notificationWindowPress;
        notificationWindow.LinkClicked += linkClickedHandler;
        notificationWindow.PointerReleased += notificationWindowRelease;
    }

    private void RemoveFromPool(NotificationWindow notificationWindow)
    {
        _poolLock.EnterWriteLock();
        try
        {
            // If the window was already removed, for example by CloseAlertsBySymbol or
            // HideNotifications, this does nothing.
            _notificationPool.Remove(notificationWindow);
        }
        finally
        {
            _poolLock.ExitWriteLock();
        }

        UpdatePositions();
    }

    private void window_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Of the window's property changes, only WindowState changes cause a restack.
        if (e.Property == Window.WindowStateProperty)
            UpdatePositions();
    }

    private void window_PositionChanged(object? sender, PixelPointEventArgs e)
    {
        UpdatePositions();
    }

    private void control_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Properties are matched by name. A change in transformed bounds restacks the windows, and
        // a null visual parent, meaning the control was detached, hides them.
        if (string.Equals(e.Property.Name, "TransformedBounds", StringComparison.Ordinal))
            UpdatePositions();
        else if (string.Equals(e.Property.Name, Visual.VisualParentProperty.Name, StringComparison.Ordinal) && e.NewValue is null)
            HideShowingNotification();
    }

    private void HideNotifications()
    {
        _poolLock.EnterWriteLock();
        try
        {
            foreach (var item in _notificationPool)
            {
                // Windows are hidden, not closed, and symbol alerts are kept so that
                // CloseNotifications can close them later.
                item.Hide();
                //When hide a notification window is about a symbol alert, then after the symbol chart is opened should hide the notification
                if(item.Symbol is not null)
                    _alertNotificationPool.Add(item);
            }
            // With the visible pool empty, new notifications stack from slot 0.
            _notificationPool.Clear();
        }
        finally
        {
            _poolLock.ExitWriteLock();
        }
    }

    private void CloseNotifications()
    {
        _poolLock.EnterWriteLock();
        try
        {
            foreach (var item in _alertNotificationPool)
            {
                item.Close();
            }
            // The alert pool is emptied after every window in it has been closed.
            _alertNotificationPool.Clear();
        }
        finally
        {
            _poolLock.ExitWriteLock();
        }
    }
}
