namespace Ixrito.Monitor.Application;

/// <summary>
/// Turns a captured exception into a <see cref="Fault"/>: unwraps the trivial wrappers that obscure the real failure
/// and takes its type and message, keeping the captured exception's stack trace. Every place that records a fault
/// goes through here, so they all produce faults the store's fingerprint still agrees on.
/// </summary>
public static class FaultFactory
{
    public static Fault From(Exception exception, FaultOrigin origin, FaultLevel level, DateTimeOffset at, string id,
        string? version = null, IReadOnlyDictionary<string, string>? context = null)
    {
        // Type and message come from the unwrapped exception, but the stack trace below is the
        // outer exception's.
        var faulting = Root(exception);

        // FullName is null for some generic or open types, so the short Name keeps Type non-null.
        return new Fault(id, origin, level, faulting.GetType().FullName ?? faulting.GetType().Name, faulting.Message,
            exception.StackTrace, at)
        {
            Version = version,
            Context = context ?? new Dictionary<string, string>()
        };
    }

    // A synchronous delegate that throws reaches us wrapped in TargetInvocationException; an async lambda or
    // Task.Run surfaces as a single-element AggregateException. Both wrap the failure that actually matters, so we strip
    // them - one at a time, because wrappers can nest. A wrapper that genuinely means more than the faulting exception (several
    // concurrent failures) is left intact.
    private static Exception Root(Exception exception)
    {
        // Loops until neither wrapper shape matches, so Task.Run around a reflective call
        // (Aggregate of TargetInvocation) unwraps both layers.
        while (true)
        {
            // Only a single-element aggregate is unwrapped; two or more inner exceptions stop the
            // loop and the aggregate itself becomes the fault's type and message.
            if (exception is AggregateException { InnerExceptions.Count: 1 } aggregate)
            {
                exception = aggregate.InnerExceptions[0];
                continue;
            }

            // A TargetInvocationException with no inner exception is kept as is, since there is
            // nothing beneath it to report.
            if (exception.InnerException is { } inner && exception is System.Reflection.TargetInvocationException)
            {
                exception = inner;
                continue;
            }

            return exception;
        }
    }
}
