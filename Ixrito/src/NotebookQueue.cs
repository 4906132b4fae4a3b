namespace Ixrito;

/// <summary>Runs runnable notebook cells one at a time and lets the editor hold the queue.</summary>
public sealed class NotebookQueue
{
    private readonly List<NotebookCell> _pending = new List<NotebookCell>();

    /// <summary>Current notebook code cell.</summary>
    public NotebookCell? Running { get; private set; }

    /// <summary>The pending cells in execution order.</summary>
    public IReadOnlyList<NotebookCell> Pending => _pending;

    /// <summary>True while a cell is running or cells await execution.</summary>
    public bool HasQueue => Running != null || _pending.Count > 0;

    /// <summary>True after the user stops between cells; the next queue action resumes it.</summary>
    public bool IsHeld { get; private set; }

    /// <summary>Raised when the caller should start the running cell.</summary>
    public event Action<NotebookCell>? RunRequested;

    /// <summary>Raised when queue state changes.</summary>
    public event Action? Changed;

    /// <summary>Adds runnable cells to the back of the queue and starts them.</summary>
    public void Enqueue(IEnumerable<NotebookCell> cells)
    {
        foreach (var cell in cells.Where(c => c.IsRunnable))
        {
            // A cell that is already running or pending is skipped, so enqueuing it again never
            // runs it twice.
            if (cell != Running && !_pending.Contains(cell))
            {
                cell.State = NotebookCellState.Queued;
                _pending.Add(cell);
            }
        }
        // Any enqueue clears a hold, so adding cells also resumes a held queue.
        IsHeld = false;
        Changed?.Invoke();
        Pump();
    }

    /// <summary>Keeps pending cells stopped until the editor resumes execution.</summary>
    public void Stop()
    {
        if (Running != null)
        {
            Running.State = NotebookCellState.Idle;
            Running = null;
        }
        // The hold is set only when cells remain, so stopping with nothing pending leaves the
        // queue free.
        IsHeld = _pending.Count > 0;
        Changed?.Invoke();
    }

    /// <summary>Continues a held queue.</summary>
    public void Resume()
    {
        if (!IsHeld) return;
        IsHeld = false;
        Changed?.Invoke();
        Pump();
    }

    /// <summary>Clears pending cells without changing code or outputs.</summary>
    public void Cancel()
    {
        foreach (var cell in _pending) cell.State = NotebookCellState.Idle;
        _pending.Clear();
        IsHeld = false;
        Changed?.Invoke();
    }

    /// <summary>Marks the running cell complete and advances when it is not held.</summary>
    public void Complete(NotebookCell cell, int executionCount, TimeSpan duration)
    {
        // A completion for a cell that is no longer running is ignored, so a late result after
        // Stop or Reset neither marks it done nor advances the queue.
        if (cell != Running) return;
        cell.State = NotebookCellState.Done;
        cell.ExecutionCount = executionCount;
        cell.Duration = duration;
        Running = null;
        Changed?.Invoke();
        Pump();
    }

    /// <summary>Cancels pending cells, clears the running cell's output, and stops execution.</summary>
    public void Reset()
    {
        Running?.ClearOutput();
        Running = null;
        Cancel();
    }

    private void Pump()
    {
        // At most one cell runs at a time, and a held queue starts nothing.
        if (Running != null || IsHeld || _pending.Count == 0) return;
        Running = _pending[0];
        _pending.RemoveAt(0);
        Running.State = NotebookCellState.Running;
        // Listeners see the Running state before the caller is asked to start the cell.
        Changed?.Invoke();
        RunRequested?.Invoke(Running);
    }
}
