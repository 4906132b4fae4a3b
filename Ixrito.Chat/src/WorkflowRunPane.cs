using System.Text.Json;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>The right-hand pane of the workflows runner: the workflow's inputs, its agent run (via
/// <see cref="Trace"/>), and its verdict once it has stopped.</summary>
/// <remarks><para>The form is rebuilt per workflow from its inputs;
/// <see cref="Values"/> reads back the typed map the agent receives, and <see cref="StartRefusal"/> is why that map is not yet
/// submittable.</para>
/// <para>Everything the runner (a worker) reports — a step, a note, the outcome — reaches the pane only through a locked buffer that the UI
/// thread drains on its next pass; the agent's own callbacks never touch a control.</para></remarks>
public sealed class WorkflowRunPane : Panel
{
    private readonly Label _title = new() { Text = "Run" };
    private readonly Label _refusal = new();
    private readonly StackPanel _fields = new() { Spacing = 6, AutoSize = true, StretchCross = true };
    private readonly ScrollView _scroll = new();
    private readonly List<(WorkflowInputField Field, UiElement Control)> _inputs = new();

    /// <summary>The agent's run — its timeline and activity.</summary>
    public ChatActivityBlock Trace { get; } = new() { ExpandWhileRunning = true };

    private readonly object _gate = new();
    private readonly List<WorkflowTraceEvent> _pending = new();
    private readonly List<ChatActivityTask> _steps = new();

    /// <summary>Creates a pane with an empty form and an empty trace.</summary>
    public WorkflowRunPane()
    {
        _title.FontSize = 13;
        _refusal.FontSize = 11.5F;
        _scroll.Content = _fields;
        Children.Add(_title);
        Children.Add(_refusal);
        Children.Add(Approval);
        Children.Add(_scroll);
        Children.Add(Trace);
    }

    /// <summary>The approval card, below the trace. Hidden until a step asks to act.</summary>
    public WorkflowApprovalCard Approval { get; } = new();
    private (string Step, ChatApproval Approval, string Question)? _pendingApproval;

    /// <summary>Posts an approval question from the runner's worker; mounted and shown on the UI thread, like every trace event.</summary>
    public void PostApproval(string step, ChatApproval approval, string question)
    {
        lock (_gate) _pendingApproval = (step, approval, question);
    }

    /// <summary>Named heights so the layout reads in one place.</summary>
    public const float LabelHeight = 16, FieldHeight = 28, ToggleHeight = 22;

    /// <summary>Fires with <c>true</c> when a run begins and <c>false</c> when it stops, so a window can keep one run alive at a time.</summary>
    public event Action<bool> RunStateChanged;

    /// <summary>Asked, when checking the form, whether a <c>Json</c> input's text is valid.</summary>
    public Func<string, JsonValidation> JsonValidator { get; set; }

    /// <summary>Replaces the form with one control per input.</summary>
    /// <remarks>Booleans get a <see cref="ToggleSwitch"/>; choices, a <see cref="ComboBox"/>; the rest a <see cref="TextBox"/>.</remarks>
    public void SetInputs(IReadOnlyList<WorkflowInputField> fields)
    {
        // Both lists are cleared together, since each control in _fields pairs with one entry in
        // _inputs.
        _inputs.Clear();
        _fields.Children.Clear();
        foreach (var field in fields)
        {
            var label = new Label { Text = field.Required ? field.Label + " *" : field.Label, FontSize = 11.5F, Bounds = SKRect.Create(0, 0, 0, LabelHeight) };
            _fields.Children.Add(label);
            UiElement control = field.Kind switch
            {
                WorkflowInputKind.Boolean => new ToggleSwitch { IsOn = field.Default == "true", Bounds = SKRect.Create(0, 0, 0, ToggleHeight) },
                WorkflowInputKind.Choice => Choice(field),
                _ => new TextBox { Text = field.Default ?? "", Placeholder = Placeholder(field.Kind), Bounds = SKRect.Create(0, 0, 0, FieldHeight) },
            };
            _fields.Children.Add(control);
            _inputs.Add((field, control));
        }
        Layout();
    }

    /// <summary>A <c>Choice</c> input's combo box, its options its choices and its value its default when naming one that exists.</summary>
    private static ComboBox Choice(WorkflowInputField field)
    {
        var box = new ComboBox { Bounds = SKRect.Create(0, 0, 0, FieldHeight) };
        box.Items.AddRange(field.Choices ?? []);
        // The default is selected only when it names an existing choice; otherwise nothing is
        // selected and the value reads as empty.
        if (field.Default is { Length: > 0 } name && box.Items.IndexOf(name) is >= 0 and var index)
            box.SelectedIndex = index;
        return box;
    }

    /// <summary>The hint in an empty field, saying what the input expects.</summary>
    private static string Placeholder(WorkflowInputKind kind) => kind switch
    {
        WorkflowInputKind.Number => "a number",
        WorkflowInputKind.Json => "{ }",
        _ => "",
    };

    /// <summary>Each input's name to its current value, as text; a toggle reads <c>"true"</c> or <c>"false"</c>. This is what the agent's inputs map is built from.</summary>
    public IReadOnlyDictionary<string, string> Values => _inputs.ToDictionary(i => i.Field.Name, i => Value(i.Control), StringComparer.Ordinal);

    /// <summary>One input control's value, as text.</summary>
    private static string Value(UiElement control) => control switch
    {
        ToggleSwitch toggle => toggle.IsOn ? "true" : "false",
        ComboBox box => box.SelectedItem ?? "",
        TextBox text => text.Text,
        _ => "",
    };

    /// <summary>A plain-English account of the first missing or unusable input, or <c>null</c> when the form is complete — which run is
    /// disabled on, so it has to agree with what a run then sends.</summary>
    public string StartRefusal
    {
        get
        {
            foreach (var (@field, control) in _inputs)
            {
                var value = Value(control);
                // Whitespace counts as missing, though Values still sends it as typed.
                if (@field.Required && string.IsNullOrWhiteSpace(value))
                    return "'" + @field.Label + "' is needed before this can run.";
                // An empty optional number passes; only text that is present has to parse.
                if (@field.Kind == WorkflowInputKind.Number && value.Length > 0 && !double.TryParse(value, out _))
                    return "'" + @field.Label + "' has to be a number.";
                if (@field.Kind == WorkflowInputKind.Json && value.Length > 0
                    && (JsonValidator?.Invoke(value) ?? JsonValidation.Unknown) is var verdict && !verdict.CanSave)
                    return "'" + @field.Label + "' is not valid JSON.";
            }
            return null;
        }
    }

    /// <summary>Shows a plain-English reason why the run could not start; it clears when the next run begins.</summary>
    public void ShowRefusal(string reason)
    {
        _refusal.Text = reason ?? "";
        Layout();
    }

    /// <summary>Opens the run timeline for <paramref name="workflowName"/> and starts following its events; their steps and notes then land
    /// in the trace, drained on the UI thread.</summary>
    public void BeginRun(string workflowName)
    {
        _steps.Clear();
        // Events left from a previous run are dropped under the lock, so they cannot land in the
        // new trace.
        lock (_gate) _pending.Clear();
        Trace.SetTasks((IReadOnlyList<ChatActivityTask>)[]);
        Approval.Clear();
        Trace.BeginRun("Running " + workflowName);
        _refusal.Text = "";
        RunStateChanged?.Invoke(true);
        Layout();
    }

    /// <summary>Closes the timeline with the run's verdict. <paramref name="outcome"/>, when given, names the step that settled the run —
    /// so the title reads "Ran · Approval" rather than a bare "Ran".</summary>
    public void EndRun(bool ok, bool stopped = false, string outcome = null)
    {
        // Drains first so steps posted just before the end land in the trace ahead of the verdict.
        Drain();
        // Stopped wins over failed, and failed over ran; an outcome only decorates a successful
        // run.
        var title = stopped ? "Stopped" : !ok ? "Failed" : outcome is null ? "Ran" : "Ran · " + outcome;
        Trace.EndRun(title, !ok && !stopped, stopped);
        RunStateChanged?.Invoke(false);
        Layout();
    }

    /// <summary>Posts one run event; safe from the runner's worker thread. It reaches the trace on the next layout pass.</summary>
    public void PostEvent(WorkflowTraceEvent trace)
    {
        lock (_gate) _pending.Add(trace);
    }

    /// <summary>Synchronously drains the posted events into the trace, for tests.</summary>
    public void PumpForTest() => Drain();

    /// <summary>Shows a pending approval question and folds every pending run event into the trace, on the UI thread.</summary>
    private void Drain()
    {
        lock (_gate)
            if (_pendingApproval is { } asked) { _pendingApproval = null; Approval.Ask(asked.Step, asked.Approval, asked.Question); }
        WorkflowTraceEvent[] batch;
        lock (_gate)
        {
            // Returning here skips SetTasks, so a pass with nothing posted leaves the trace
            // untouched; the approval above has already been shown by then.
            if (_pending.Count == 0) return;
            // Copy and clear under the lock, then fold outside it, so the worker's PostEvent never
            // waits on trace updates.
            batch = _pending.ToArray();
            _pending.Clear();
        }
        foreach (var trace in batch)
        {
            switch (trace.Kind)
            {
                case WorkflowTraceKind.StepStarted:
                    _steps.Add(new ChatActivityTask(trace.Step, 0, 0L, false));
                    break;
                // A failed step is marked done just like a completed one; the task carries no
                // separate failure flag.
                case WorkflowTraceKind.StepCompleted or WorkflowTraceKind.StepFailed:
                    // Closes the most recent open step of that name, so a step that repeats closes
                    // its own latest start rather than an earlier one.
                    var open = _steps.FindLastIndex(t => !t.Done && t.Name == trace.Step);
                    var done = new ChatActivityTask(trace.Step, 0, 0L, true);
                    // A completion with no matching start is still recorded, as an already-done
                    // step, rather than dropped.
                    if (open >= 0) _steps[open] = done; else _steps.Add(done);
                    break;
                case WorkflowTraceKind.Note:
                    Trace.LiveLine = trace.Detail;
                    break;
            }
        }
        Trace.SetTasks(_steps.ToArray());
    }

    /// <summary>The step names recorded so far, in order.</summary>
    public IReadOnlyList<string> StepNamesForTest => _steps.Select(t => t.Name).ToList();

    /// <summary>The refusal line's text, <c>""</c> when the form was last complete.</summary>
    public string RefusalTextForTest => _refusal.Text;

    /// <summary>The named input's control, for a test to drive as a person would.</summary>
    public UiElement FieldForTest(string name) => _inputs.FirstOrDefault(i => i.Field.Name == name).Control;

    /// <summary>Lays out the title, the refusal line, the form, the trace and the approval card, each below the last.</summary>
    public override void Layout()
    {
        // Layout is the UI thread's regular pass, so draining here is what carries posted events
        // and approvals into the controls.
        Drain();
        const float pad = 12;
        var x = Bounds.Left + pad;
        var width = Math.Max(0, Bounds.Width - pad * 2);
        var y = Bounds.Top + pad;
        _title.Bounds = SKRect.Create(x, y, width, 20);
        y += 24;
        // The refusal row takes 36 only while it has text; empty, it has no bounds and adds no
        // height.
        if (_refusal.Text.Length > 0)
        {
            _refusal.Bounds = SKRect.Create(x, y, width, 32);
            y += 36;
        }
        else _refusal.Bounds = SKRect.Empty;
        // The form's own height, capped at a share of the pane: a long form scrolls rather than shoving the trace off.
        var formHeight = _inputs.Count == 0 ? 0 : Math.Min(_fields.SizeRequest.Height, Math.Max(0, Bounds.Height * 0.34F));
        _scroll.Bounds = SKRect.Create(x, y, width, formHeight);
        // The 10 gap follows the form only when the form shows, so an empty form adds no space.
        y += formHeight + (formHeight > 0 ? 10 : 0);
        var approvalHeight = Approval.PreferredHeight;
        // The trace takes whatever height is left once the approval card and its 10 gap are set
        // aside, and never goes below zero.
        var traceHeight = Math.Max(0, Bounds.Bottom - pad - y - (approvalHeight > 0 ? approvalHeight + 10 : 0));
        Trace.Bounds = SKRect.Create(x, y, width, traceHeight);
        y += traceHeight + (approvalHeight > 0 ? 10 : 0);
        Approval.Bounds = approvalHeight > 0 ? SKRect.Create(x, y, width, approvalHeight) : SKRect.Empty;
        base.Layout();
    }
}
