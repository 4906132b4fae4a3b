namespace Ixrito.Administration.Environments;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Ixrito.Administration.Application;
using Ixrito.Markup;

using SkiaSharp;

/// <summary>
/// Environments as a table.
///
/// <para>
/// Every value that the service does not actually return is a dash and nothing else. A guess would
/// look exactly like a reading, so a column with no source is marked as having no source:
/// <see cref="NotRead"/> is the value of those cells.
/// </para>
/// </summary>
public sealed class EnvironmentsPage : Grid, ICollapseAware
{
    /// <summary>Shown in every state / data / apps cell that has nothing behind it.</summary>
    public const string NotRead = "—";

    private readonly EnvironmentsService _service;

    private readonly MainViewFrame _frame;

    private readonly DataGrid _grid = new() { WidthUnit = SizeUnit.Percentage, HeightUnit = SizeUnit.Percentage, Bounds = SKRect.Create(0, 0, 100, 100) };

    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };

    public EnvironmentsPage(EnvironmentsService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        BuildColumns();
        _grid.SelectionChanged += _ => ShowSelection();

        _frame = MainViewFrame.Build(_grid, _foot, new Panel());
        _foot.Grid = _grid;
        _frame.ShowHeader("Environments", string.Empty, string.Empty);
        _frame.HidePrimary();

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);

        ShowSelection();
    }

    /// <inheritdoc />
    public float CollapseWidth { get; set; }

    /// <summary>The markup the page is built from.</summary>
    public MainViewFrame Frame => _frame;

    /// <summary>The table, exposed so it is testable without reaching into the page's internals.</summary>
    public DataGrid Grid => _grid;

    /// <inheritdoc />
    public string Pattern => _frame.Pattern;

    /// <inheritdoc />
    public IReadOnlyList<string> Problems => _frame.Problems;

    /// <summary>
    /// How the page last drew its list. Set only by
    /// <see cref="RefreshAsync(CancellationToken)"/>; <c>null</c> until then.
    /// </summary>
    public PlatformReach? LastReach { get; private set; }

    /// <summary>The environment whose blade is open, or <c>null</c> with nothing selected.</summary>
    public AdminEnvironment? Shown => _grid.SelectedItem as AdminEnvironment;

    /// <inheritdoc />
    public override void Layout()
    {
        // A set CollapseWidth takes precedence over the page width when the frame decides its
        // arrangement.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
    }

    /// <summary>
    /// Reads the list and draws it. Empty and unreachable are different pictures: an empty list
    /// says so, and a page that cannot be read says that it is not allowed / not reachable, with
    /// why. The empty page never shows a placeholder row.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var answer = await _service.ListAsync(ct);
        LastReach = answer.Reach;
        // The Id is taken before the rows are replaced, so the same environment can be selected
        // again in the new list.
        var keep = Shown?.Id;

        // An unanswered list becomes empty rows, so the grid shows EmptyMessage and never a
        // placeholder row.
        var rows = answer.Value ?? (IReadOnlyList<AdminEnvironment>)[];
        _grid.Items.Clear();
        foreach (var environment in rows)
        {
            _grid.Items.Add(environment);
        }

        _grid.Refresh();
        // The selection is cleared if the environment is no longer in the list.
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(e => e.Id == keep);
        // The empty message tells an empty answer apart from no answer. The second reads, for
        // example, "Not allowed · <detail>".
        _grid.EmptyMessage = answer.IsAnswered
            ? "No environments yet"
            : $"{Title(answer.Reach)} · {answer.Detail ?? "No answer."}";

        // The count is shown only for an answered list. An unanswered list shows no count, not "0
        // environments".
        _frame.ShowHeader("Environments", answer.IsAnswered ? Plural(rows.Count) : string.Empty, string.Empty);
        _frame.HidePrimary();
        _foot.SelectedNoun = "selected";
        ShowSelection(answer);
        Layout();
    }

    private void ShowSelection() => ShowSelection(null);

    private void ShowSelection(PlatformAnswer<IReadOnlyList<AdminEnvironment>>? answer)
    {
        // A failed read takes over the blade, whatever row was selected before.
        if (answer is not null && !answer.IsAnswered)
        {
            _frame.ShowBlade("No environments read", string.Empty, answer.Detail ?? string.Empty);
            _frame.ShowSections();
            _frame.ShowNotice(
                Title(answer.Reach),
                answer.Detail,
                answer.Reach is PlatformReach.Forbidden or PlatformReach.Unauthenticated ? InfoBarSeverity.Warning : InfoBarSeverity.Error);
            return;
        }

        // The notice from an earlier failed read is cleared once the list is answered or a row is
        // selected.
        _frame.ShowNotice(null, null, null);

        var environment = Shown;
        if (environment is null)
        {
            _frame.ShowBlade("Nothing selected", string.Empty, "Select an environment to see its type and URL.");
            _frame.ShowSections();
            return;
        }

        _frame.ShowBlade(environment.Name, EnvironmentsService.Label(environment.Type), Url(environment));
        _frame.ShowSections(
        [
            ("Type", EnvironmentsService.Label(environment.Type)),
            (environment.UrlIsDefault ? "URL · Azure default" : "URL", Url(environment)),
            ("Created", environment.CreatedAt.ToString("dd MMM yyyy")),
        ]);
    }

    /// <summary>
    /// The URL cell. A `null` URL is not an error to show as one: the platform withholds it on
    /// purpose and says why, and that reason is the thing worth reading.
    /// </summary>
    private static string Url(AdminEnvironment environment) =>
        environment.Url ?? environment.UrlReason ?? "No URL recorded";

    /// <summary>The title a "why it is not here" picture carries.</summary>
    private static string Title(PlatformReach reach) => reach switch
    {
        PlatformReach.Unreachable => "Can't reach the platform",
        PlatformReach.Forbidden => "Not allowed",
        PlatformReach.Unauthenticated => "Not signed in",
        PlatformReach.Unserved => "Not served",
        _ => "The platform refused",
    };

    /// <summary>"n environments".</summary>
    private static string Plural(int rows) => $"{rows:N0} environment{(rows == 1 ? string.Empty : "s")}";

    private void BuildColumns()
    {
        // No Status column, because there is no status anywhere behind this page. State, Data and
        // Apps stay: their cells say NotRead rather than lying.
        _grid.Columns.AddRange(
        [
            new DataGridColumn { Id = "name", Header = "Environment", Width = GridLength.Pixels(110), ValueSelector = o => ((AdminEnvironment)o).Name },
            new DataGridColumn { Id = "type", Header = "Type", Width = GridLength.Pixels(80), ValueSelector = o => EnvironmentsService.Label(((AdminEnvironment)o).Type) },
            new DataGridColumn { Id = "state", Header = "State", Width = GridLength.Pixels(90), ValueSelector = _ => NotRead },
            new DataGridColumn { Id = "data", Header = "Data", Width = GridLength.Star(1.3f), ValueSelector = _ => NotRead },
            new DataGridColumn { Id = "apps", Header = "Apps", Width = GridLength.Star(1), ValueSelector = _ => NotRead },
            new DataGridColumn { Id = "created", Header = "Created", Width = GridLength.Pixels(100), ValueSelector = o => ((AdminEnvironment)o).CreatedAt.ToString("dd MMM yyyy") },
        ]);
    }
}
