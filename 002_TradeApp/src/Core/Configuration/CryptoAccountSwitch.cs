/*
 * Runs a crypto account switch at most once at a time: confirm, then save, clear credentials and
 * restart. An interlocked flag rejects overlapping calls. The flag is reset when the switch is
 * declined or fails before credentials are cleared, and otherwise stays set, so after a switch has
 * gone that far any later call returns false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.Core.Configuration
{
    internal sealed class CryptoAccountSwitch
    {
        private int state;

        internal bool CredentialsCleared { get; private set; }
        internal bool IsInProgress => Volatile.Read(ref state) != 0;

        internal async Task<bool> ExecuteAsync(Func<Task<bool>> confirm, Func<Task> save, Action clearCredentials, Action restart)
        {
            // Moves state from 0 to 1 atomically; a concurrent or completed switch makes this
            // return false without running anything.
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                return false;
            try
            {
                // ConfigureAwait(true) brings each continuation back to the captured context, so
                // the delegates run where the caller started.
                if (!await confirm().ConfigureAwait(true))
                    return false;
                await save().ConfigureAwait(true);
                clearCredentials();
                CredentialsCleared = true;
                restart();
                return true;
            }
            finally
            {
                if (!CredentialsCleared)
                    Interlocked.Exchange(ref state, 0);
            }
        }
    }
}
