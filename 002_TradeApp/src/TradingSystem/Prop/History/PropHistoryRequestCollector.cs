/*
 * Gathers the numbered parts of one history reply and completes a task with them in part order
 * once as many distinct parts as TotalParts have arrived. A data type mismatch, a failure flag,
 * Cancel or Fail ends the task instead, and later parts are ignored once the task has finished.
 */
namespace TradeApp.TradingSystem.Prop.History;

internal sealed class PropHistoryRequestCollector
{
    private readonly object syncRoot = new();
    private readonly Dictionary<int, PropHistoryDataResponse> responses = [];
    /// <summary>
    /// Asynchronous continuations keep awaiting code from running inside Add while the lock is
    /// held.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<PropHistoryDataResponse>> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PropHistoryRequestCollector(string requestId, int dataType)
    {
        RequestId = requestId;
        DataType = dataType;
    }

    internal string RequestId { get; }

    internal int DataType { get; }

    internal Task<IReadOnlyList<PropHistoryDataResponse>> Completion => completion.Task;

    internal void Add(PropHistoryDataResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // A response for another request id throws to the caller rather than failing this request.
        if (!string.Equals(response.RequestId, RequestId, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "A Prop history response was routed to the wrong request collector.");
        }

        if (response.DataType != DataType)
        {
            completion.TrySetException(new InvalidDataException(
                $"Prop history request '{RequestId}' expected data type '{DataType}' but received '{response.DataType}'."));
            return;
        }

        if (response.IsFailure)
        {
            completion.TrySetException(new InvalidDataException(
                $"Prop History Service rejected request '{RequestId}' for data type '{DataType}'."));
            return;
        }

        lock (syncRoot)
        {
            if (completion.Task.IsCompleted)
            {
                return;
            }

            // Parts are keyed by PartNumber, so a repeated part replaces the earlier one and is
            // not counted twice.
            responses[response.PartNumber] = response;
            // TotalParts is read from the latest part, and a value of 0 or less still waits for
            // one part. With TotalParts 3 and parts 2, 0 and 1 arriving in that order, the task
            // completes on the third arrival with parts 0, 1, 2.
            int expectedParts = Math.Max(1, response.TotalParts);
            if (responses.Count < expectedParts)
            {
                return;
            }

            completion.TrySetResult(responses
                .OrderBy(static pair => pair.Key)
                .Select(static pair => pair.Value)
                .ToArray());
        }
    }

    internal void Cancel(CancellationToken cancellationToken)
    {
        completion.TrySetCanceled(cancellationToken);
    }

    internal void Fail(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        completion.TrySetException(exception);
    }
}
