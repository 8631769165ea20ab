/*
 * Delivers messages from senders to subscribed listeners, either straight to one listener or by
 * broadcasting. A broadcast filters listeners by type, by the listener's own IsSenderReceiving
 * check, and by a condition hash. The listener list is immutable and replaced atomically. Each
 * send therefore walks a snapshot while other threads subscribe or unsubscribe. Tickers and ticks
 * pass the same filters but go to their own listener methods, without a BusMessage wrapper.
 */
using System;
using System.Collections.Immutable;
using TradeApp.Core.Interfaces;

namespace TradeApp.Core.Bus;

internal sealed class BusService
{
    /// <summary>
    /// Writers swap in a new list through ImmutableInterlocked, so readers need no lock.
    /// </summary>
    private ImmutableList<IBusListener> _listeners = ImmutableList<IBusListener>.Empty;
    public void Subscribe(IBusListener listener)
    {
        // Update may rerun this lambda if another thread changed the list first. The Contains
        // check keeps each listener in the list at most once, by its equality.
        ImmutableInterlocked.Update(ref _listeners, list =>
        {
            if (!list.Contains(listener))
            {
                return list.Add(listener);
            }
            return list;
        });
    }

    public void UnSubscribe(IBusListener listener)
    {
        ImmutableInterlocked.Update(ref _listeners, list => list.Remove(listener));
        // Runs whether or not the listener was subscribed.
        listener.CleanChannels();
    }

    public void SendMessage(IBusSender sender, IBusListener? listener, object message, Guid? id = null)
    {
        // A null target is silently dropped.
        if (listener is null)
        {
            return;
        }

        listener.ReceiveMessage(new BusMessage(sender, message, id));
    }

    public void SendMessage(IBusSender sender, Type listenerType, object message, long conditionHash = 0, Guid? id = null)
    {
        // A listener added or removed during this loop does not change who receives this send.
        ImmutableList<IBusListener> tmp = _listeners;
        // Every matching listener gets this same instance, so a change one listener makes to its
        // settable properties is seen by later ones.
        var mes = new BusMessage(sender, message, id);
        for (int i = 0; i < tmp.Count; i++)
        {
            IBusListener listener = tmp[i];
            IBusListener l = listener;
            if (listenerType.IsInstanceOfType(l) && l.IsSenderReceiving(sender) && CheckConditionHash(conditionHash, l))
            {
                l.ReceiveMessage(mes);
            }
        }
    }

    public void SendMessage(IBusSender sender, object message, long conditionHash = 0, Guid? id = null)
    {
        var tmp = _listeners;
        var mes = new BusMessage(sender, message, id);
        for (int i = 0; i < tmp.Count; i++)
        {
            IBusListener listener = tmp[i];
            var l = listener;
            // A sender that is also a listener does not receive its own broadcast.
            if (!l.Equals(sender) && l.IsSenderReceiving(sender) && CheckConditionHash(conditionHash, l))
            {
                l.ReceiveMessage(mes);
            }
        }
    }

    public void SendTicker(IBusSender sender, Type listenerType, Models.TradingSystem.Ticker ticker, long conditionHash = 0, Guid? id = null)
    {
        ImmutableList<IBusListener> tmp = _listeners;
        for (int i = 0; i < tmp.Count; i++)
        {
            IBusListener listener = tmp[i];
            if (listenerType.IsInstanceOfType(listener) && listener.IsSenderReceiving(sender) && CheckConditionHash(conditionHash, listener))
            {
                // The ticker goes out bare, with no chain ID or timestamp attached.
                listener.ReceiveTicker(ticker);
            }
        }
    }

    public void SendTick(IBusSender sender, Type listenerType, Models.TradingSystem.Tick tick, long conditionHash = 0, Guid? id = null)
    {
        ImmutableList<IBusListener> tmp = _listeners;
        for (int i = 0; i < tmp.Count; i++)
        {
            IBusListener listener = tmp[i];
            if (listenerType.IsInstanceOfType(listener) && listener.IsSenderReceiving(sender) && CheckConditionHash(conditionHash, listener))
            {
                listener.ReceiveTick(tick);
            }
        }
    }

    /// <summary>
    /// A send hash of 0 reaches everyone, and a listener hash of long.MaxValue opts out of every
    /// filtered send. A listener hash of 0 accepts any send hash. Otherwise either of the
    /// listener's two hashes must match. For example, send hash 42 reaches a listener with
    /// ConditionHash 7 and AdditionalConditionHash 42.
    /// </summary>
    private bool CheckConditionHash(long conditionHash, IBusListener listener)
    {
        if (conditionHash == 0)
        {
            return true;
        }

        if (listener.ConditionHash == long.MaxValue)
        {
            return false;
        }

        if (listener.ConditionHash == 0)
        {
            return true;
        }

        if (listener.ConditionHash.Equals(conditionHash))
        {
            return true;
        }

        if (listener.AdditionalConditionHash.Equals(conditionHash))
        {
            return true;
        }

        return false;
    }
}
