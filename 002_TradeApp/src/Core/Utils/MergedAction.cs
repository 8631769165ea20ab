/*
 * Calls to Request made before the posted callback runs all share that one callback. The flag is
 * cleared as the callback starts, so later requests post again.
 */
using System;
using System.Threading;

namespace TradeApp.Core.Utils;

/// <summary>
/// Coalesces repeated requests into a single posted execution of the action.
/// </summary>
internal sealed class MergedAction
{
    private readonly Action<Action> _post;
    private readonly Action _action;
    private readonly Action _coalescedAction;
    private int _isScheduled;

    internal MergedAction(Action<Action> post, Action action)
    {
        _post = post; _action = action;
        // The same delegate instance is posted each time.
        _coalescedAction = Execute;
    }
    
    internal void Request()
    {
        if (Interlocked.Exchange(ref _isScheduled, 1) == 0)
            _post(_coalescedAction);
    }
    
    private void Execute()
    {
        // The flag is cleared before the action runs so that a request made during the action
        // schedules a further run.
        Volatile.Write(ref _isScheduled, 0);
        _action();
    }
}
