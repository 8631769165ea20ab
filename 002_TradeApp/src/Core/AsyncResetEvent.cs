using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.Core;

/// <summary>
/// Асинхронное событие сброса (автоматический или ручной сброс).
/// </summary>
public sealed class AsyncResetEvent : IDisposable
{
    #region Поля

    /// <summary>
    /// Завершённая задача с значением <see langword="true" />.
    /// </summary>
    private static readonly Task<bool> CompletedTrue = Task.FromResult(true);

    /// <summary>
    /// Режим сброса.
    /// <para><see langword="true" /> — автосброс.</para> 
    /// <para><see langword="false" /> — ручной сброс.</para>
    /// </summary>
    private readonly bool _reset;

    /// <summary>
    /// Очередь ожидающих задач.
    /// </summary>
    private Queue<TaskCompletionSource<bool>> _tasks = [];

    /// <summary>
    /// Состояние события: сигнализировано или нет.
    /// </summary>
    private bool _signaled;

    #endregion

    #region Конструктор

    /// <summary>
    /// Инициализация экземпляра <see cref="AsyncResetEvent" />.
    /// </summary>
    /// <param name="initialState"> Начальное состояние (по умолчанию — <see langword="false" />). </param>
    /// <param name="reset">
    /// Режим сброса:
    /// <para><see langword="true" /> — автосброс (по умолчанию).</para>
    /// <para><see langword="false" /> — ручной сброс.</para>
    /// </param>
    public AsyncResetEvent(bool initialState = false, bool reset = true)
    {
        // Initial signal state; in auto-reset mode the first WaitAsync consumes it, in manual mode
        // it stays set until nothing clears it, since this class offers no Reset.
        _signaled = initialState;
        _reset = reset;
    }

    #endregion

    #region Публичные методы

    /// <summary>
    /// Асинхронное ожидание сигнала события.
    /// </summary>
    /// <param name="timeout"> Таймаут ожидания. </param>
    /// <param name="ct"> Токен отмены. </param>
    /// <returns>
    /// <para><see langword="true" />, если событие сработало;</para>
    /// <para><see langword="false" />, если ожидание было отменено/истекло.</para>
    /// </returns>
    public Task<bool> WaitAsync(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        lock (_tasks)
        {
            // Если событие уже сигнализировано — сбрасываем (в зависимости от _reset) и возвращаем завершённую задачу.
            if (_signaled)
            {
                // Auto-reset: only one waiter may pass per Set, so the flag is consumed here;
                // manual mode leaves it set and every later wait completes at once.
                if (_reset)
                {
                    _signaled = false;
                }

                // A shared completed task is reused because a signaled wait needs no per-call
                // allocation.
                return CompletedTrue;
            }

            // Если ожидание уже было отменено токеном — возвращаем задачу с false.
            if (ct.IsCancellationRequested)
            {
                // An already cancelled token yields false without queuing, so no callback or queue
                // entry is created.
                return Task.FromResult(false);
            }

            // Создаём новую задачу и добавляем в очередь ожидающих.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Если задан таймаут — создаём связанный CancellationTokenSource и подменяем токен на связанный (auto-cancel по таймауту).
            CancellationTokenSource? delayCts = null;
            CancellationTokenSource? linkedCts = null;

            if (timeout != null)
            {
                // The timeout source is linked with the caller token, so either the timeout or the
                // caller's cancellation ends the wait with false.
                delayCts = new CancellationTokenSource(timeout.Value);

                // The token is replaced before registration, so the callback below fires on
                // timeout as well as on the caller's cancellation.
                linkedCts = CancellationTokenSource.CreateLinkedTokenSource(delayCts.Token, ct);
                ct = linkedCts.Token;
            }

            // Регистрируем колбэк на отмену токена: при отмене — завершаем ожидание результатом false и очищаем очередь от этой задачи.
            var registration = ct.Register(() =>
            {
                // The queue is rebuilt without this waiter under the same lock that Set uses;
                // TrySetResult keeps a waiter that Set already completed from being completed
                // twice.
                lock (_tasks)
                {
                    // Сообщаем, что ожидание отменено.
                    tcs.TrySetResult(false);

                    // Удаляем данную задачу из очереди ожидания.
                    var rest = _tasks.Where(i => !ReferenceEquals(i, tcs)).ToList();
                    _tasks.Clear();
                    foreach (var item in rest)
                    {
                        _tasks.Enqueue(item);
                    }
                }
            });

            _ = tcs.Task.ContinueWith(t =>
            {
                registration.Dispose();
                linkedCts?.Dispose();
                delayCts?.Dispose();
            }, TaskScheduler.Default);

            // Добавляем задачу в очередь ожидающих.
            _tasks.Enqueue(tcs);

            // Возвращаем задачу для ожидания.
            return tcs.Task;
        }
    }

    /// <summary>
    /// Сигнализация события.
    /// </summary>
    public void Set()
    {
        lock (_tasks)
        {
            // Если автосброс - то сигналим только для одного ожидающего (если таковые есть).
            if (_reset)
            {
                // With waiters queued, exactly one is released in FIFO order and the flag stays
                // clear, so the signal is not counted twice.
                if (_tasks.Count > 0)
                {
                    var task = _tasks.Dequeue();

                    task.TrySetResult(true);
                }
                else if (!_signaled)
                {
                    // Without waiters the signal is stored for the next WaitAsync; repeated Set
                    // calls do not accumulate, a second one is absorbed.
                    _signaled = true;
                }
            }

            // Иначе — ручной сброс: сигналим для всех ожидающих.
            else
            {
                // Manual mode: the flag is set first so waits arriving after the queue is drained
                // complete immediately.
                _signaled = true;

                while (_tasks.Count > 0)
                {
                    var task = _tasks.Dequeue();

                    // TrySetResult tolerates entries already completed with false by a concurrent
                    // cancellation callback.
                    task.TrySetResult(true);
                }
            }
        }
    }

    /// <summary>
    /// Освобождение ресурсов.
    /// </summary>
    public void Dispose()
    {
        // Queued waiters are dropped without completion, so tasks awaiting them never finish.
        _tasks.Clear();
    }

    #endregion
}
