/*
 * Builds the form for setting up or viewing a schedule. The constructor creates labels, combo
 * boxes, text fields and segmented controls, adds them as children, and ties cadence changes to
 * whether the time field is enabled. Callers fill the three combo boxes through ShowAgents,
 * ShowProjects and ShowRunners. These store option lists that the Selected*Id properties index by
 * combo position. Show should come after those calls, because it looks up project and runner ids
 * in the stored lists. Layout stacks fixed-height rows from the top and splits two-column rows
 * into equal halves. The refusal and next-run lines are text the caller sets.
 */
namespace Ixrito.Chat;

using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito;
using SkiaSharp;

/// <summary>
/// The form a new schedule is set up in, and the one an existing schedule is shown in.
/// <para>
/// Every behavioural option is a segmented control, so exactly one state is on screen at all
/// times. "Ask me every time" is not offered: it cannot work unattended, and a schedule that
/// silently blocks on a prompt is a schedule that simply never ran.
/// </para>
/// </summary>
public class ChatScheduleEditor : Panel
{
    /// <summary>
    /// These metrics only feed Layout. Changing one shifts every row below it but not
    /// PreferredHeight, which stays at 592 and must be updated by hand.
    /// </summary>
    private const float FieldLabelHeight = 16;
    private const float FieldHeight = 34;
    private const float SegmentHeight = 34;
    private const float RowGap = 14;
    private const float LabelInputGap = 4;
    private const float BlockGap = 14;
    private const float ColumnGap = 16;
    private const float NoteGap = 6;
    private const float TimeFieldWidth = 86;
    private const float TimeFieldGap = 10;

    private readonly Label _agentLabel;
    private readonly Label _nameLabel;
    private readonly Label _promptLabel;
    private readonly Label _refusal;
    private readonly Label _projectLabel;
    private readonly Label _runnerLabel;
    private readonly Label _cadenceLabel;
    private readonly Label _approvalsLabel;
    private readonly TextBlock _approvalsNote;
    private readonly Label _missedLabel;
    private readonly TextBlock _missedNote;
    private readonly Label _overlapLabel;
    private readonly TextBlock _overlapNote;
    private readonly Label _nextRun;

    /// <summary>
    /// Parallel to Agent.Items: combo position i maps to AgentOptions[i]. It starts empty, so
    /// SelectedAgentId is null until ShowAgents runs.
    /// </summary>
    public IReadOnlyList<ChatScheduleAgentOption> AgentOptions { get; private set; } = Array.Empty<ChatScheduleAgentOption>();

    public IReadOnlyList<ChatScheduleProjectOption> ProjectOptions { get; private set; } = Array.Empty<ChatScheduleProjectOption>();

    public IReadOnlyList<ChatAgentRunnerOption> RunnerOptions { get; private set; } = Array.Empty<ChatAgentRunnerOption>();

    public ChatScheduleEditor()
    {
        _agentLabel = FieldLabel("Agent");
        Agent = new ComboBox { Bounds = SKRect.Create(0, 0, 0, FieldHeight) };
        _nameLabel = FieldLabel("Name");
        Name = new TextBox { Placeholder = "Nightly release notes", Bounds = SKRect.Create(0, 0, 0, FieldHeight) };

        _promptLabel = FieldLabel("Prompt — what it does every time it fires");
        Prompt = new TextArea { WordWrap = true, Bounds = SKRect.Create(0, 0, 0, 64) };

        // Starts empty. Layout reserves RowGap (14) as its height even when there is no message.
        _refusal = new Label
        {
            Text = string.Empty,
            FontSize = 11,
            Color = Theme.Current.Color.StatusFail,
            Bounds = SKRect.Create(0, 0, 0, RowGap),
        };

        _projectLabel = FieldLabel("Project");
        Project = new ComboBox { Bounds = SKRect.Create(0, 0, 0, FieldHeight) };
        _runnerLabel = FieldLabel("Runner");
        Runner = new ComboBox { Bounds = SKRect.Create(0, 0, 0, FieldHeight) };

        _cadenceLabel = FieldLabel("Cadence");
        Cadence = new SegmentedControl
        {
            Items = { "Hourly", "Daily", "Weekly", "On demand" },
            Bounds = SKRect.Create(0, 0, 0, SegmentHeight),
        };
        // Subscribed before the final ApplyCadence call, so user changes keep TimeOfDay's enabled
        // state in step from then on.
        Cadence.SelectionChanged += _ => ApplyCadence();
        // The default "02:00" matches SelectedTime's fallback of new TimeOnly(2, 0).
        TimeOfDay = new TextBox { Text = "02:00", Bounds = SKRect.Create(0, 0, 0, FieldHeight) };

        _approvalsLabel = FieldLabel("Approvals — chosen now, because nobody will be watching");
        Approvals = new SegmentedControl
        {
            Items = { "Auto-approve read-only", "Propose without acting" },
            Bounds = SKRect.Create(0, 0, 0, SegmentHeight),
        };
        _approvalsNote = Caption(
            "\"Ask me every time\" is not offered here — it cannot work unattended, and a schedule " +
            "that silently blocks on a prompt is a schedule that never ran. Auto-approve covers " +
            "the read-only grants only; a write still needs the second option's review, or a person.");

        _missedLabel = FieldLabel("If a window is missed");
        // Both this control and Overlap hold the single item "Skip". No property here reads them,
        // so the form never produces a choice for either.
        MissedWindow = DerivedSegment("Skip");
        _missedNote = Caption(
            "The Mac was asleep, the Spark rebooted. Skipped runs are recorded as skipped, with " +
            "the reason — a long absence is one row, not one per window.");
        _overlapLabel = FieldLabel("If the last run is still going");
        Overlap = DerivedSegment("Skip");
        _overlapNote = Caption(
            "Two copies of the same agent writing the same files is the failure this prevents, " +
            "so there is nothing to choose.");

        _nextRun = new Label
        {
            Text = string.Empty,
            FontSize = 11.5f,
            Color = Theme.Current.Color.TextMuted,
            Bounds = SKRect.Create(0, 0, 0, 18),
        };

        foreach (var element in new UiElement[]
        {
            _agentLabel, Agent, _nameLabel, Name,
            _promptLabel, Prompt, _refusal,
            _projectLabel, Project, _runnerLabel, Runner,
            _cadenceLabel, Cadence, TimeOfDay,
            _approvalsLabel, Approvals, _approvalsNote,
            _missedLabel, MissedWindow, _missedNote,
            _overlapLabel, Overlap, _overlapNote,
            _nextRun,
        })
        {
            Children.Add(element);
        }

        // Whatever index Cadence starts with, SelectedCadence maps anything other than 0, 2 or 3
        // (including -1) to Daily, so with no selection the time field starts enabled.
        ApplyCadence();
    }

    public ComboBox Agent { get; }

    public TextBox Name { get; }

    public TextArea Prompt { get; }

    public ComboBox Project { get; }

    public ComboBox Runner { get; }

    public SegmentedControl Cadence { get; }

    public TextBox TimeOfDay { get; }

    public SegmentedControl Approvals { get; }

    public SegmentedControl MissedWindow { get; }

    public SegmentedControl Overlap { get; }

    /// <summary>
    /// Replaces the stored list and rebuilds the items in the same order, so positions stay
    /// aligned. It selects the first entry, or -1 for an empty list. ShowProjects and ShowRunners
    /// follow the same pattern.
    /// </summary>
    public void ShowAgents(IReadOnlyList<ChatScheduleAgentOption> agents)
    {
        AgentOptions = agents;
        Agent.Items.Clear();
        foreach (var agent in agents)
        {
            Agent.Items.Add(agent.Name);
        }

        Agent.SelectedIndex = agents.Count == 0 ? -1 : 0;
    }

    public void ShowProjects(IReadOnlyList<ChatScheduleProjectOption> projects)
    {
        ProjectOptions = projects;
        Project.Items.Clear();
        foreach (var project in projects)
        {
            Project.Items.Add(project.Name);
        }

        Project.SelectedIndex = projects.Count == 0 ? -1 : 0;
    }

    public void ShowRunners(IReadOnlyList<ChatAgentRunnerOption> runners)
    {
        RunnerOptions = runners;
        Runner.Items.Clear();
        foreach (var runner in runners)
        {
            Runner.Items.Add(runner.Name);
        }

        Runner.SelectedIndex = runners.Count == 0 ? -1 : 0;
    }

    /// <summary>
    /// The pattern binds the index to i only when it is non-negative. The upper bound check returns
    /// null if the combo holds more items than the stored options, e.g. index 3 with two options.
    /// </summary>
    public string? SelectedAgentId => Agent.SelectedIndex is >= 0 and var i && i < AgentOptions.Count ? AgentOptions[i].Id : null;

    public string? SelectedProjectId => Project.SelectedIndex is >= 0 and var i && i < ProjectOptions.Count ? ProjectOptions[i].Id : null;

    public string? SelectedRunnerId => Runner.SelectedIndex is >= 0 and var i && i < RunnerOptions.Count ? RunnerOptions[i].Id : null;

    /// <summary>
    /// Follows the Items order: 0 Hourly, 1 Daily, 2 Weekly, 3 On demand. Index 1 and any
    /// unexpected index, including -1, fall to Daily. Show performs the inverse mapping.
    /// </summary>
    public ScheduleCadence SelectedCadence => Cadence.SelectedIndex switch
    {
        0 => ScheduleCadence.Hourly,
        2 => ScheduleCadence.Weekly,
        3 => ScheduleCadence.OnDemand,
        _ => ScheduleCadence.Daily,
    };

    /// <summary>
    /// Index 0 gives Guided; index 1 or no selection gives Planning. Show maps Guided back to 0 and
    /// every other mode to 1.
    /// </summary>
    public ChatInteractionMode SelectedMode => Approvals.SelectedIndex switch
    {
        0 => ChatInteractionMode.Guided,
        _ => ChatInteractionMode.Planning,
    };

    /// <summary>
    /// Unparsable text, such as an empty field, silently yields 02:00. The value saved can
    /// therefore differ from what the box shows.
    /// </summary>
    public TimeOnly SelectedTime => TimeOnly.TryParse(TimeOfDay.Text, out var time) ? time : new TimeOnly(2, 0);

    /// <summary>Why the form is not ready to save, or empty once it is.</summary>
    public string RefusalText
    {
        get => _refusal.Text;
        set => _refusal.Text = value;
    }

    /// <summary>The computed "next run" line.</summary>
    public string NextRunNote
    {
        get => _nextRun.Text;
        set => _nextRun.Text = value;
    }

    /// <summary>Sets the form from an existing schedule.</summary>
    public void Show(ScheduleCadence cadence, TimeOnly timeOfDay, ChatInteractionMode mode, string? projectId, string? runnerId)
    {
        // Mirror of SelectedCadence. Any cadence not named here lands on index 1, Daily.
        Cadence.SelectedIndex = cadence switch
        {
            ScheduleCadence.Hourly => 0,
            ScheduleCadence.Weekly => 2,
            ScheduleCadence.OnDemand => 3,
            _ => 1,
        };
        // The escaped colon is literal, so 14:05 always renders as "14:05" in 24-hour form,
        // whatever the culture's time separator.
        TimeOfDay.Text = timeOfDay.ToString("HH\\:mm");
        Approvals.SelectedIndex = mode == ChatInteractionMode.Guided ? 0 : 1;

        // Only project and runner are restored here; Agent is left alone. If the id is null or not
        // in the stored options, that combo keeps its current selection, usually the first entry
        // set by ShowProjects or ShowRunners.
        SelectById(Project, ProjectOptions.Select(p => p.Id).ToList(), projectId);
        SelectById(Runner, RunnerOptions.Select(r => r.Id).ToList(), runnerId);

        ApplyCadence();
    }

    private static void SelectById(ComboBox box, IReadOnlyList<string> ids, string? wanted)
    {
        // A null wanted finds no match unless some id is itself null. On no match the box is not
        // touched, rather than being cleared.
        var index = ids.ToList().IndexOf(wanted!);
        if (index >= 0)
        {
            box.SelectedIndex = index;
        }
    }

    private void ApplyCadence()
    {
        // The time only matters for Daily and Weekly. Disabling it for Hourly or On demand leaves
        // its text in place, and SelectedTime still reads it.
        TimeOfDay.IsEnabled = SelectedCadence is ScheduleCadence.Daily or ScheduleCadence.Weekly;
    }

    private static SegmentedControl DerivedSegment(string text)
    {
        var control = new SegmentedControl { Items = { text }, DashedSegments = { text }, Bounds = SKRect.Create(0, 0, 0, SegmentHeight) };
        return control;
    }

    /// <summary>
    /// Equals the sum of Layout's rows: 20+48+20+66+28+20+48+20+48+20+40+76+20+40+60+18 = 592.
    /// </summary>
    public float PreferredHeight => 592f;

    public override void Layout()
    {
        // The height is forced to PreferredHeight whatever height the parent gave; left, top and
        // width are kept.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, PreferredHeight));

        var left = Bounds.Left;
        var right = Bounds.Right;
        var top = Bounds.Top;
        var gap = ColumnGap;
        // Two-column rows use this. For example, width 616 gives (616 - 16) / 2 = 300 per column,
        // with the right column starting at left + 316.
        var half = (Bounds.Width - gap) / 2;

        _agentLabel.ArrangeExact(SKRect.Create(left, top, half, FieldLabelHeight));
        _nameLabel.ArrangeExact(SKRect.Create(left + half + gap, top, half, FieldLabelHeight));
        top += FieldLabelHeight + LabelInputGap;
        Agent.ArrangeExact(SKRect.Create(left, top, half, FieldHeight));
        Name.ArrangeExact(SKRect.Create(left + half + gap, top, half, FieldHeight));
        top += FieldHeight + BlockGap;

        _promptLabel.ArrangeExact(SKRect.Create(left, top, Bounds.Width, FieldLabelHeight));
        top += FieldLabelHeight + LabelInputGap;
        Prompt.ArrangeExact(SKRect.Create(left, top, Bounds.Width, 64));
        // 64 is the prompt's fixed height. The 2 leaves only a small gap before the refusal line
        // instead of a full BlockGap.
        top += 64 + 2;

        _refusal.ArrangeExact(SKRect.Create(left, top, Bounds.Width, RowGap));
        top += RowGap + BlockGap;

        _projectLabel.ArrangeExact(SKRect.Create(left, top, half, FieldLabelHeight));
        _runnerLabel.ArrangeExact(SKRect.Create(left + half + gap, top, half, FieldLabelHeight));
        top += FieldLabelHeight + LabelInputGap;
        Project.ArrangeExact(SKRect.Create(left, top, half, FieldHeight));
        Runner.ArrangeExact(SKRect.Create(left + half + gap, top, half, FieldHeight));
        top += FieldHeight + BlockGap;

        _cadenceLabel.ArrangeExact(SKRect.Create(left, top, Bounds.Width, FieldLabelHeight));
        top += FieldLabelHeight + LabelInputGap;
        // The cadence control takes its natural width but stops short of the right-aligned time
        // field. With width 300 the cap is 300 - 86 - 10 = 204. MathF.Max keeps the cap at zero
        // when the form is narrower than 96.
        var cadenceWidth = MathF.Min(SegmentWidth(Cadence), MathF.Max(0f, Bounds.Width - TimeFieldWidth - TimeFieldGap));
        Cadence.ArrangeExact(SKRect.Create(left, top, cadenceWidth, SegmentHeight));
        // Sized with SegmentHeight so it lines up with the segments; at 34 this equals
        // FieldHeight.
        TimeOfDay.ArrangeExact(SKRect.Create(right - TimeFieldWidth, top, TimeFieldWidth, SegmentHeight));
        top += SegmentHeight + BlockGap;

        _approvalsLabel.ArrangeExact(SKRect.Create(left, top, Bounds.Width, FieldLabelHeight));
        top += FieldLabelHeight + LabelInputGap;
        Approvals.ArrangeExact(SKRect.Create(left, top, MathF.Min(SegmentWidth(Approvals), Bounds.Width), SegmentHeight));
        top += SegmentHeight + NoteGap;
        _approvalsNote.ArrangeExact(SKRect.Create(left, top, Bounds.Width, 62));
        top += 62 + BlockGap;

        _missedLabel.ArrangeExact(SKRect.Create(left, top, half, FieldLabelHeight));
        _overlapLabel.ArrangeExact(SKRect.Create(left + half + gap, top, half, FieldLabelHeight));
        top += FieldLabelHeight + LabelInputGap;
        // Each single-item control keeps its natural width but is capped to its column half.
        MissedWindow.ArrangeExact(SKRect.Create(left, top, MathF.Min(SegmentWidth(MissedWindow), half), SegmentHeight));
        Overlap.ArrangeExact(SKRect.Create(left + half + gap, top, MathF.Min(SegmentWidth(Overlap), half), SegmentHeight));
        top += SegmentHeight + NoteGap;
        _missedNote.ArrangeExact(SKRect.Create(left, top, half, 46));
        _overlapNote.ArrangeExact(SKRect.Create(left + half + gap, top, half, 46));
        top += 46 + BlockGap;

        _nextRun.ArrangeExact(SKRect.Create(left, top, Bounds.Width, 18));

        base.Layout();
    }

    private static float SegmentWidth(SegmentedControl control)
    {
        using var font = Theme.Current.Typography.Font(control.FontSize);
        // Every segment is as wide as the widest label plus 30, times the item count. A widest
        // label of 60 across four items gives 90 × 4 = 360. With no items the result is 0, which
        // avoids calling Max on an empty sequence. The font is disposed after measuring.
        return ((control.Items.Count == 0 ? 0 : control.Items.Max(item => font.MeasureText(item))) + 30f) * control.Items.Count;
    }

    /// <summary>
    /// Every field label shares this muted style and the FieldLabelHeight row height that Layout
    /// assumes.
    /// </summary>
    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 11.5f,
        Color = Theme.Current.Color.TextMuted,
        Bounds = SKRect.Create(0, 0, 0, FieldLabelHeight),
    };

    /// <summary>
    /// No Bounds are set here. Layout gives the notes fixed heights of 62 and 46, so longer text is
    /// not given more room.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 10.5f,
        Color = Theme.Current.Color.TextDisabled,
        LineSpacing = 1.5f,
    };
}
