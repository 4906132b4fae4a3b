using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixrito.Markup;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// The Charges tab's runtime wiring together.
/// The collection rows themselves need no dedicated class — a new line
/// is an ordinary <see cref="CollectionTab"/> row the user edits like
/// any other; a charge moved away to another invoice shows read-only as
/// a record-derived display row. What stays here is what no row does on
/// its own:
/// <list type="bullet">
///   <item>the charge-code, payee and container-line dropdowns derived
///         from their option rows;</item>
///   <item>the derived "Amount" read-only column;</item>
///   <item>the row rule picked for moved-away and invoiced lines;</item>
///   <item>the [Rate lines] button enable rule and the wired rate flow.</item>
/// </list>
/// </summary>
internal sealed class ChargesTab
{
    private readonly CollectionTab _tab;

    /// <summary>The toolbar action the parent's <c>OnToolbarAction</c>
    /// matches to call <see cref="WireRating"/>.</summary>
    public const string RateLinesAct = "Rate lines";

    private IReadOnlyList<ChargeCodeSummary> _codes = System.Array.Empty<ChargeCodeSummary>();

    // The payee and containerLine pickers are derived from the selected
    // entity's own tables — the line's payee must resolve to a real
    // organization and its containerLine to a container of this booking.
    private IReadOnlyList<(string Id, string Name)> _payees = System.Array.Empty<(string, string)>();
    private IReadOnlyList<(string Id, int Seq, string Size, string Number)>
        _containerLines = System.Array.Empty<(string, int, string, string)>();

    public ChargesTab(CollectionTab tab)
    {
        _tab = tab ?? throw new System.ArgumentNullException(nameof(tab));

        // Derived option rows (markup pickers): the code vocabulary, the
        // payee organizations and the booking's container lines — each a
        // plain row keyed by "_id" the column's options-bearing editor shows.
        tab.OptionRows = column => column.Key switch
        {
            "chargeCode" =>
                _codes.Select(c => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(
                    System.StringComparer.Ordinal)
                {
                    ["_id"] = c.Id,
                    ["code"] = c.Code,
                    ["name"] = c.Name,
                }),
            "payeeId" =>
                _payees.Select(p => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(
                    System.StringComparer.Ordinal)
                {
                    ["_id"] = p.Id,
                    ["organizationId"] = p.Id,
                    ["name"] = p.Name,
                }),
            "containerLineId" =>
                _containerLines.Select(l => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(
                    System.StringComparer.Ordinal)
                {
                    ["_id"] = l.Id,
                    ["containerLineId"] = l.Id,
                    ["seq"] = l.Seq.ToString(CultureInfo.InvariantCulture),
                    ["size"] = l.Size,
                    ["containerNumber"] = l.Number,
                }),
            _ => System.Array.Empty<object>(),
        };

        // The derived total: qty × rate, or "—" when either is missing.
        tab.Derive = (row, _, column) => column.Key == "amount"
            ? (Amount(row)?.ToString("N2", CultureInfo.InvariantCulture) ?? "—")
            : null;

        // The row rules are declared on the tab's own contract in XML: a
        // charge moved away to another invoice takes the "movedTo" rule,
        // an invoiced charge the "state" rule; this is only the predicate
        // that resolves which rule a row takes.
        tab.RowRule = row => row.GetValueOrDefault("movedTo") is { Length: > 0 }
            ? _tab.Contract.Rules.FirstOrDefault(r => r.When.StartsWith("movedTo", System.StringComparison.Ordinal))
            : row.GetValueOrDefault("state") == "Invoiced"
                ? _tab.Contract.Rules.FirstOrDefault(r => r.When.StartsWith("state", System.StringComparison.Ordinal))
                : null;
    }

    /// <summary>The underlying collection tab, for hosting and commit.</summary>
    public CollectionTab Tab => _tab;

    /// <summary>
    /// Shows the committed charges as rows: the invoice's own charges as
    /// ordinary rows followed by any charge this invoice moved away
    /// (read-only display rows), plus the charge-code vocabulary feeding
    /// the picker.
    /// </summary>
    public void Show(
        IReadOnlyList<ChargeCodeSummary> codes,
        System.Collections.Generic.IEnumerable<Charge> own,
        System.Collections.Generic.IEnumerable<Charge> movedAway,
        IReadOnlyList<(string Id, string Name)> payees = null,
        IReadOnlyList<(string Id, int Seq, string Size, string Number)> containerLines = null)
    {
        // The code list is assumed to be non-null here. The two link lists fall back to empty
        // lists when missing.
        _codes = codes;
        _payees = payees ?? System.Array.Empty<(string, string)>();
        _containerLines = containerLines ?? System.Array.Empty<(string, int, string, string)>();
        // Own charges come first, then the moved-away ones. That position order is what the row
        // indices used for rating refer to.
        _tab.Show(own.Select(c => Row(c, movedTo: null))
            .Concat(movedAway.Select(c => Row(c, movedTo: c.OwnerRef))));
    }

    /// <summary>
    /// The edited tab as input charge rows: ordinary rows committed
    /// by Save/Apply, each carrying its row id (empty marking it as new).
    /// </summary>
    public IReadOnlyList<ChargeLineInput> Lines()
    {
        return _tab.Values.Where(r => r.GetValueOrDefault("movedTo") is not { Length: > 0 }).Select(r =>
        {
            // The catalog record behind the picked code: its id links the
            // row, its name defaults the description.
            ChargeCodeSummary code = _codes.FirstOrDefault(c => c.Code == r.GetValueOrDefault("chargeCode"));
            string desc = r.GetValueOrDefault("description");
            return new ChargeLineInput(
                Id: r.GetValueOrDefault("_id"),
                ChargeCodeId: code?.Id ?? r.GetValueOrDefault("_codeId") ?? "",
                Description: string.IsNullOrEmpty(desc) ? code?.Name ?? "" : desc,
                Qty: Number(r.GetValueOrDefault("qty")) ?? 0m,
                Unit: r.GetValueOrDefault("unit") ?? "",
                // -1 is the "unrated" sentinel: an empty or non-numeric
                // rate cell reads as unrated rather than a free line.
                Rate: Number(r.GetValueOrDefault("rate")) ?? -1m,
                Direction: r.GetValueOrDefault("direction") == "expense"
                    ? ChargeDirection.Expense : ChargeDirection.Income,
                // The record links, carried through verbatim: the picked
                // payee organization and the picked container line by
                // their ids.
                PayeeId: r.GetValueOrDefault("payeeId") ?? "",
                Scope: Scope(r.GetValueOrDefault("scope")),
                ContainerLineId: r.GetValueOrDefault("containerLineId") ?? "",
                Provenance: r.GetValueOrDefault("_provenance"));
        }).ToList();
    }

    /// <summary>
    /// True when the row is unrated: not an expense, still pending, not
    /// moved away, and without a provenance other than "Unrated…".
    /// </summary>
    public static bool IsUnrated(System.Collections.Generic.IReadOnlyDictionary<string, string> row)
    {
        // Expense lines, lines in any state other than empty or Pending, and moved-away lines are
        // never offered for rating.
        if (row.GetValueOrDefault("direction") == "expense" ||
            row.GetValueOrDefault("state") is not (null or "" or "Pending") ||
            (row.GetValueOrDefault("movedTo") is { Length: > 0 }))
        {
            return false;
        }

        // A provenance starting with "Unrated" still counts as unrated. Any other provenance marks
        // the line as already priced.
        string provenance = row.GetValueOrDefault("_provenance");
        return string.IsNullOrEmpty(provenance) ||
               provenance.StartsWith("Unrated", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// True when any row is unrated under <see cref="IsUnrated"/> (enables
    /// the [Rate lines] button).
    /// </summary>
    public bool HasUnrated => _tab.Values.Any(IsUnrated);

    /// <summary>
    /// The unrated lines with a known charge code as rating requests keyed
    /// by their grid row index; the rated results map back via
    /// <see cref="Apply"/>. The container count is the qty cell as typed.
    /// </summary>
    public IReadOnlyList<RatingInput> RatingInputs(string equipment = "") => _tab.Values
        .Select((r, i) => (Row: r, Index: i))
        .Where(x => IsUnrated(x.Row))
        .Select(x => (
            Row: x.Index,
            Code: _codes.FirstOrDefault(c => c.Code == x.Row.GetValueOrDefault("chargeCode"))?.Id
                  ?? x.Row.GetValueOrDefault("_codeId") ?? "",
            Source: x.Row))
        .Where(x => x.Code.Length > 0)
        .Select(x => new RatingInput(
            Row: x.Row.ToString(CultureInfo.InvariantCulture),
            ChargeCodeId: x.Code,
            ContainerCount: Number(x.Source.GetValueOrDefault("qty")) ?? 0m,
            // The equipment derives from the line's own container size; a
            // line without a matching container line falls back to the
            // caller's equipment.
            Equipment: _containerLines
                .FirstOrDefault(l => l.Id == x.Source.GetValueOrDefault("containerLineId"))
                .Size is { Length: > 0 } size ? size : equipment)).ToList();

    /// <summary>
    /// Wires the [Rate lines] header action: enabled when a rating backend
    /// exists and there are unrated lines; when requested, the rating runs
    /// as the page's work and its results are applied onto the rows.
    /// </summary>
    public void WireRating(
        System.Func<ChargeRating> rating,
        System.Func<(string Organization, string Location, string Equipment)> record,
        System.Action<System.Threading.Tasks.Task> working,
        System.Action applied,
        System.Func<FrameDispatcher> ui)
    {
        // Only the [Rate lines] action is gated here; every other header action stays enabled. The
        // rating factory is evaluated on each check, so a backend that appears or disappears
        // changes the button without re-wiring.
        _tab.HeaderActEnabled = act => act.Act != RateLinesAct || (rating() is not null && HasUnrated);

        _tab.ActRequested += (act, _) =>
        {
            // The backend is looked up again on request, so a click after it becomes null does
            // nothing.
            if (act == RateLinesAct && rating() is { } backend)
                working(RateAsync(backend, record(), applied, ui()));
        };
    }

    private async Task RateAsync(
        ChargeRating rating,
        (string Organization, string Location, string Equipment) record,
        System.Action applied,
        FrameDispatcher ui)
    {
        // The rating inputs are taken when the rating starts, not when it finishes. Editing rows
        // while the request is in flight would shift the indices the results map back onto.
        var rated = await rating.RateLinesAsync(
            record.Organization, record.Location, RatingInputs(record.Equipment)).ConfigureAwait(false);
        // ConfigureAwait(false) leaves the continuation off the UI frame, so it switches back
        // before touching the tab and calling the applied callback.
        await FrameSwitch.SwitchTo(ui);
        Apply(rated);
        applied();
    }

    /// <summary>
    /// Maps rated lines (keyed by row) back onto the grid: a rate, when
    /// the result has one, and its provenance; the description is left
    /// untouched. Rows are identified, never reordered.
    /// </summary>
    public void Apply(System.Collections.Generic.IReadOnlyList<RatedLine> rated)
    {
        System.ArgumentNullException.ThrowIfNull(rated);
        // Rated results are keyed by the grid row index that RatingInputs wrote as an invariant
        // integer string. A key that does not parse throws here. A duplicated key throws in
        // ToDictionary. Both happen before any row changes.
        var byRow = rated.ToDictionary(
            r => int.Parse(r.Key, CultureInfo.InvariantCulture));
        // The values are re-shown as copies in their original order, so index i still names the
        // same row that was sent for rating. Rows with no result pass through unchanged.
        _tab.Show(_tab.Values.Select((r, i) =>
        {
            var row = new Dictionary<string, string>(r, System.StringComparer.Ordinal);
            if (byRow.TryGetValue(i, out var line))
            {
                // A result without a rate keeps the cell as it was but still records the
                // provenance. The line can then stop counting as unrated, because IsUnrated only
                // accepts an empty provenance or one starting with "Unrated".
                if (line.Rate is { } value)
                    row["rate"] = value.ToString("0.00", CultureInfo.InvariantCulture);
                row["_provenance"] = line.Provenance;
            }
            return (IReadOnlyDictionary<string, string>)row;
        }));
    }

    // ---- projection ---------------------------------------------------

    private Dictionary<string, string> Row(Charge c, string movedTo) => new(System.StringComparer.Ordinal)
    {
        ["_id"] = c.Id,
        ["_codeId"] = c.ChargeCodeId,
        ["chargeCode"] = _codes.FirstOrDefault(k => k.Id == c.ChargeCodeId)?.Code ?? c.ChargeCodeId,
        ["description"] = c.Description,
        ["qty"] = c.Qty.ToString(CultureInfo.InvariantCulture),
        ["unit"] = c.Unit,
        ["rate"] = c.Rate == -1m ? "" : c.Rate.ToString("0.00", CultureInfo.InvariantCulture),
        ["state"] = c.State.ToString(),
        ["invoiceId"] = c.InvoiceId,
        ["movedTo"] = movedTo,
        ["direction"] = c.Direction == ChargeDirection.Expense ? "expense" : "income",
        // The link fields back into the columns.
        ["payeeId"] = c.PayeeId,
        ["scope"] = c.Scope == ChargeScope.PerContainer ? "container" : "booking",
        ["containerLineId"] = c.ContainerLineId,
        ["_provenance"] = c.Provenance,
    };

    private ChargeScope Scope(string value) => value switch
    {
        "container" => ChargeScope.PerContainer,
        "booking" => ChargeScope.Header,
        // Any other value: container when the tab offers a scope column,
        // booking otherwise.
        _ => _tab.Contract.Columns.Any(c => c.Key == "scope")
            ? ChargeScope.PerContainer : ChargeScope.Header,
    };

    /// <summary>The derived amount: qty × rate, or null when either is
    /// missing (rendered as the dash by the caller).</summary>
    private static decimal? Amount(IReadOnlyDictionary<string, string> row)
    {
        var qty = Number(row.GetValueOrDefault("qty"));
        var rate = Number(row.GetValueOrDefault("rate"));
        return qty is { } q && rate is { } r ? q * r : null;
    }

    /// <summary>
    /// NumberStyles.Number with the invariant culture accepts "1,234.50" but not "1.234,50" or an
    /// exponent.
    /// </summary>
    private static decimal? Number(string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
}
