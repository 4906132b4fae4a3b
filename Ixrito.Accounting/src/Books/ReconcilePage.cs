using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Books;

/// <summary>
/// Work one bank statement. Each line is matched to a proposal, and the
/// unexplained difference stays in view until the session can be finished.
/// </summary>
public sealed class ReconcilePage : Panel, ICollapseAware
{
    const float Pad = 16, HeaderHeight = 56, RowHeight = 44, FootHeight = 38, Gap = 8;

    /// <summary>Shown when no reconciliation is open.</summary>
    public const string NothingOpenText = "Nothing to reconcile.";
    /// <summary>Explains how a reconciliation opens.</summary>
    public const string NothingOpenDetail = "A reconciliation opens when a bank account has a statement for a period. Its lines are matched here, and Finish commits the session.";
    /// <summary>Shown when the open statement has no lines.</summary>
    public const string NoLinesText = "This statement has no bank lines.";

    readonly ReconcileService _service;
    readonly IAccountingHostServices _host;
    float _collapseWidth;

    /// <inheritdoc/>
    public FrameDispatcher? Ui { get; set; }

    /// <inheritdoc/>
    public float CollapseWidth { get => _collapseWidth > 0f ? _collapseWidth : Bounds.Width; set => _collapseWidth = value; }

    /// <summary>Fires after a reconciliation finishes.</summary>
    public event Action? Finished;

    /// <summary>Raised when an action returns work to await on the UI thread.</summary>
    public event Action<Task>? Working;
    /// <summary>
    /// The returned task is handed to the host to await and surface; with no subscriber the work
    /// still runs, but nothing observes its outcome or its exceptions.
    /// </summary>
    void Run(Task work) => Working?.Invoke(work);

    /// <summary>The open session, or <see langword="null"/> when nothing is open.</summary>
    public Reconciliation? Session { get; private set; }

    /// <summary>The empty-state text while it is shown, otherwise <see langword="null"/>.</summary>
    public string? EmptyText => _empty.IsVisible ? _empty.Text : null;

    /// <summary>The account and period line under the heading.</summary>
    public string Subhead => _subhead.Text;

    /// <summary>The statement line rows.</summary>
    public IReadOnlyList<Button> LineRows => [.. _lines.Select(l => l.Row)];

    /// <summary>The action beside each statement line.</summary>
    public IReadOnlyList<Button> LineActions => [.. _lines.Select(l => l.Action)];

    /// <summary>Finish the reconciliation.</summary>
    public Button Finish { get; } = new() { Text = "Finish", Variant = ButtonVariant.Primary };
    /// <summary>Abandon the open reconciliation and lose the in-session matches.</summary>
    public Button Abandon { get; } = new() { Text = "Abandon", Variant = ButtonVariant.Outline };

    readonly TextBlock _heading = new() { FontSize = 18, Bold = true, Text = "Reconcile" };
    readonly TextBlock _subhead = new() { FontSize = 13 };
    readonly TextBlock _empty = new() { FontSize = 14, Bold = true };
    readonly TextBlock _emptyDetail = new() { FontSize = 13 };
    readonly TextBlock _difference = new() { FontSize = 13 };
    readonly List<(Button Row, Button Action)> _lines = [];
    IReadOnlyList<MatchProposal> _proposals = [];

    /// <summary>The nothing-open shell is built once.</summary>
    /// <param name="service">Drives the reconciliation and writes it.</param>
    /// <param name="host">Confirms abandoning and announces the result.</param>
    public ReconcilePage(ReconcileService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;
        Children.Add(_heading);
        Children.Add(_subhead);
        Children.Add(_empty);
        Children.Add(_emptyDetail);
        Children.Add(_difference);
        Children.Add(Finish);
        Children.Add(Abandon);
        Finish.Clicked += () => Run(FinishAsync());
        Abandon.Clicked += () => Run(AbandonAsync());
        ShowNothingOpen();
    }

    /// <summary>Back to the shell a fresh session starts from.</summary>
    public void ShowNothingOpen()
    {
        // Clearing the proposals together with the session keeps a later row action from reusing
        // proposals from the previous statement.
        Session = null; _proposals = [];
        ClearLines();
        _subhead.Text = "";
        _empty.Text = NothingOpenText;
        _emptyDetail.Text = NothingOpenDetail;
        _empty.IsVisible = _emptyDetail.IsVisible = true;
        _difference.Text = "";
        Finish.Text = "Finish";
        Finish.IsEnabled = false;
        Abandon.IsEnabled = false;
        Layout();
    }

    /// <summary>
    /// Rows and their actions are removed from Children as well as from the list, so repeated Show
    /// calls never leave stale buttons in the visual tree.
    /// </summary>
    void ClearLines()
    {
        foreach (var (row, action) in _lines) { Children.Remove(row); Children.Remove(action); }
        _lines.Clear();
    }

    /// <summary>
    /// Lay one session's statement out beside its proposals. A matched row
    /// carries a <i>matched</i> mark; a proposed one shows its proposal beside it.
    /// </summary>
    public void Show(Reconciliation session, IReadOnlyList<MatchProposal> proposals)
    {
        // The proposals are kept because each row action redraws the whole page from Session and
        // these same proposals.
        Session = session; _proposals = proposals;
        _subhead.Text = session.AccountCode + " · " + session.Period;
        ClearLines();
        _empty.Text = NoLinesText;
        // The no-lines text shows only for an empty statement; otherwise the rows below take its
        // place.
        _empty.IsVisible = session.Lines.Count == 0;
        _emptyDetail.IsVisible = false;
        Abandon.IsEnabled = true;

        foreach (var line in session.Lines)
        {
            // Only the first proposal for a bank line is offered; any later proposals for the same
            // line are ignored.
            var proposal = proposals.FirstOrDefault(p => p.BankLineId == line.Id);
            var row = new Button
            {
                Text = line.IsMatched ? $"{line.Date:d MMM}  {line.Description}  {line.Amount:N2}  ✓ matched"
                     : proposal is null ? $"{line.Date:d MMM}  {line.Description}  {line.Amount:N2}"
                     : $"{line.Date:d MMM}  {line.Description}  {line.Amount:N2}   → {proposal.EntryDescription} ({proposal.Why})",
                Variant = ButtonVariant.Outline, ContentAlignment = Alignment.CenterLeft, IsEnabled = false
            };

            var act = new Button
            {
                Text = line.IsMatched ? "Undo" : proposal is null ? "Create entry" : "Accept",
                Variant = line.IsMatched ? ButtonVariant.Outline : ButtonVariant.Secondary
            };
            // Id and matched state are copied into locals so each handler acts on its own line's
            // state as it was when drawn, not on a later loop value.
            var id = line.Id;
            var matched = line.IsMatched;
            act.Clicked += () =>
            {
                // Guards against a click that lands after the session has been abandoned or
                // finished.
                if (Session is null) return;
                // Undo and Accept return a new session rather than changing this one, so the
                // result is stored and the page is rebuilt from it; a line with no proposal leaves
                // the session as it is.
                Session = matched ? ReconcileService.Undo(Session, id)
                        : proposal is null ? Session : ReconcileService.Accept(Session, proposal);
                Show(Session, _proposals);
            };

            _lines.Add((row, act));
            Children.Add(row);
            Children.Add(act);
        }

        Finish.Text = session.FinishLabel;
        Finish.IsEnabled = session.CanFinish;
        // The sign of the difference is dropped, so 12.50 short and 12.50 over both read as "12.50
        // still unexplained".
        _difference.Text = session.CanFinish ? "Everything is explained."
                         : $"{Math.Abs(session.Difference):N2} still unexplained";
        Layout();
    }

    async Task FinishAsync()
    {
        // The session is captured first so the closing notice names the account and period that
        // were finished, even if Session changes meanwhile.
        var session = Session; if (session is null) return;
        var error = await _service.FinishAsync(session).ConfigureAwait(false);
        // A non-null result from the service is a message to show; the page stays open so the user
        // can keep matching.
        if (error is not null) { _host.Notify(error, AccountingNoticeSeverity.Warning); return; }
        _host.Notify(session.AccountCode + " reconciled for " + session.Period + ".", AccountingNoticeSeverity.Success);
        // The service call resumes off the UI thread, so the switch has to come before Finished
        // fires and listeners touch controls; Ui must be set by then.
        await FrameSwitch.SwitchTo(Ui!);
        Finished?.Invoke();
    }

    async Task AbandonAsync()
    {
        var confirmed = await _host.ConfirmAsync(
            "Abandon this reconciliation?", "Nothing has been written — the matches are only in this session.",
            "Abandon").ConfigureAwait(false);
        if (!confirmed) return;
        // The confirm dialog resumes off the UI thread, so the switch has to come before the page
        // is reset.
        await FrameSwitch.SwitchTo(Ui!);
        ShowNothingOpen();
    }

    /// <inheritdoc/>
    public override void Layout()
    {
        var right = Bounds.Width;
        // With no size yet, every child gets an empty rect so nothing is drawn at stale
        // coordinates.
        if (right <= 0 || Bounds.Height <= 0)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }
        var left = Bounds.Left + Pad;
        var width = Math.Max(0f, right - Pad * 2);

        _heading.Arrange(SKRect.Create(left, Bounds.Top + Pad, width, 24));
        _subhead.Arrange(SKRect.Create(left, Bounds.Top + Pad + 26, width, 18));

        var y = Bounds.Top + HeaderHeight + Pad;
        if (_empty.IsVisible) { _empty.Arrange(SKRect.Create(left, y, Math.Min(560, width), 22)); y += 26; }
        else _empty.Arrange(SKRect.Empty);
        if (_emptyDetail.IsVisible) _emptyDetail.Arrange(SKRect.Create(left, y, Math.Min(560, width), 40));
        else _emptyDetail.Arrange(SKRect.Empty);

        var foot = Bounds.Bottom - FootHeight - Pad;
        foreach (var (row, action) in _lines)
        {
            // Rows that would run into the footer get an empty rect rather than overflowing; they
            // keep their place in the list and there is no scrolling.
            if (y + RowHeight > foot) { row.Arrange(SKRect.Empty); action.Arrange(SKRect.Empty); continue; }
            // The row leaves 128 on the right: 120 for the action button and an 8 gap.
            row.Arrange(SKRect.Create(left, y, Math.Max(0, width - 120 - 8), FootHeight));
            action.Arrange(SKRect.Create(Bounds.Right - Pad - 120, y + 4, 120, 28));
            y += RowHeight;
        }

        var footY = Bounds.Bottom - FootHeight;
        _difference.Arrange(SKRect.Create(left, footY + 8, Math.Max(0, width - 220), 20));
        Finish.Arrange(SKRect.Create(Bounds.Right - Pad - 150, footY + 4, 150, 28));
        // Abandon sits left of Finish: 150 for Finish, an 8 gap, then its own 96.
        Abandon.Arrange(SKRect.Create(Bounds.Right - Pad - 150 - 8 - 96, footY + 4, 96, 28));
        base.Layout();
    }
}
