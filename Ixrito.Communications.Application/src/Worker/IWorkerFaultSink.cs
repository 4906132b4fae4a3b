using System;

namespace Ixrito.Communications.Application.Worker;

/// <summary>Where a fault the worker could not fix for itself is reported, so the host can surface it.</summary>
public interface IWorkerFaultSink
{
    /// <summary>Record one fault.</summary>
    void Report(Exception exception);
}
