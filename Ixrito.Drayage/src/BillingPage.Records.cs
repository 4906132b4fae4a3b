using Ixrito.Application;
using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// An editor page a party record opens in.
/// </summary>
public interface IPartyEditor
{
    /// <summary>The editor page the host draws as the window's child.</summary>
    UiElement Page { get; }

    /// <summary>Raised with the saved record's editable id after an insert or update reads back.</summary>
    event Action<string>? Saved;

    event Action? Closed;
    event Action<Task>? Working;

    void Load(CancellationToken ct = default);
    void RequestBack();
}

/// <summary>
/// The page's model stops at its own ids: opening an organization or contact hands
/// one id here rather than naming a concrete form, so the shell supplies the editor
/// and the model stays testable without one.
/// </summary>
public interface IPartyEditors
{
    Task<IPartyEditor> OrganizationAsync(string? id = null, CancellationToken ct = default);
    Task<IPartyEditor> ContactAsync(string? id = null, CancellationToken ct = default);
}

/// <summary>
/// The billing page: charge records over the standard frame.
/// </summary>
public sealed partial class BillingPage : Grid, ICollapseAware
{
    private sealed class BillingRecords : IMainViewRecords
    {
        readonly BillingPage page;
        public BillingRecords(BillingPage page) { this.page = page; }

        /// <summary>Only a pending charge can be ticked.</summary>
        public bool CanTick(object row) => ((BillingRow)row).Charge.State == ChargeState.Pending;

        /// <inheritdoc />
        public string Cell(object row, string key) => CellOf((BillingRow)row, key);

        /// <summary>
        /// One cell by key inside billing.view.json.
        /// </summary>
        public static string CellOf(BillingRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var c = r.Charge;
            return key switch
            {
                "ownerRef" => c.OwnerRef,
                "charge" => c.Description.Length > 0 ? c.Description : r.CodeName.Length > 0 ? r.CodeName : Dash(r.Code),
                "chargeCodeId" => Dash(r.Code),
                "basis" => BillingPage.Basis(c),
                "direction" => c.Direction == ChargeDirection.Expense ? "expense" : "income",
                "amount" => BillingPage.Amount(c),
                "state" => c.State.ToString(),
                "description" => c.Description.Length > 0 ? c.Description : r.CodeName,
                "scope" => c.Scope == ChargeScope.PerContainer ? "container" : "booking",
                "containerLineId" => c.Scope == ChargeScope.PerContainer ? Dash(c.ContainerLineId) : "—",
                "invoiceId" => c.State == ChargeState.Invoiced ? Dash(c.InvoiceId ?? "") : "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in billing.view.json."),
            };
        }

        public bool Matches(object row, string search)
        {
            var r = (BillingRow)row;
            var needle = search?.Trim() ?? "";
            return needle.Length == 0
                || r.Charge.OwnerRef.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || r.Charge.Description.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || r.Code.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || r.CustomerRef.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The ticked rows come from the page, not the listed rows, so the sum follows the ticks
        /// across a search.
        /// </summary>
        public string Derived(string token, IReadOnlyList<object> rows) => DerivedOf(token, rows, page.Picked);

        /// <summary>
        /// The page's derived tokens: the pending count of the listed rows, the
        /// ticked count and the ticked rows' net sum.
        /// </summary>
        public static string DerivedOf(string token, IReadOnlyList<object> rows, IReadOnlyList<BillingRow> ticked) => token switch
        {
            "pending" => rows.Cast<BillingRow>().Count(r => r.Charge.State == ChargeState.Pending)
                .ToString("N0", Invariant),
            "selected" => ticked.Count.ToString("N0", Invariant),
            "sum" => Charge.Net(ticked.Select(r => r.Charge)).ToString("N2", Invariant),
            _ => "—",
        };

        public string? Pair(object row, MainViewPair pair)
        {
            var r = (BillingRow)row;
            var c = r.Charge;
            return pair.Label switch
            {
                "Code" => r.Code.Length == 0
                    ? "—"
                    : r.CodeName.Length > 0 ? $"{r.Code} · {r.CodeName}" : r.Code,
                "Quantity" => BillingPage.Basis(c),
                "Provenance" => BillingPage.Provenance(c),
                _ => pair.Key is { } key ? SafeCell(r, key) : pair.Literal,
            };
        }

        static string? SafeCell(BillingRow r, string key)
        {
            try
            {
                return CellOf(r, key);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        public string Summary(object row)
        {
            var r = (BillingRow)row;
            var lines = OnOwner(r).ToList();
            var customer = r.CustomerName.Length > 0 ? r.CustomerName
                : r.CustomerRef.Length > 0 ? r.CustomerRef
                : "no customer";
            int pending = lines.Count(x => x.Charge.State == ChargeState.Pending);
            var net = Charge.Net(lines.Select(x => x.Charge)).ToString("N2", Invariant);
            return $"{r.Charge.OwnerKind} for {customer}. {pending} pending of {lines.Count} lines, {net} net.";
        }

        public string? Status(object row) => ((BillingRow)row).Charge.State.ToString();

        public StatusTone? Tone(object row, string key)
        {
            var c = ((BillingRow)row).Charge;
            return key switch
            {
                "state" => c.State == ChargeState.Invoiced ? StatusTone.Good : StatusTone.Neutral,
                "direction" => c.Direction == ChargeDirection.Expense ? StatusTone.Warn : StatusTone.Good,
                _ => null,
            };
        }

        public string? TickedSum(IReadOnlyList<object> ticked)
        {
            // With nothing ticked there is no sum to show, as opposed to a sum of zero.
            if (ticked.Count == 0)
            {
                return null;
            }
            return Charge.Net(ticked.Cast<BillingRow>().Select(r => r.Charge)).ToString("N2", Invariant);
        }

        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            var r = (BillingRow)row;
            // The other lines on the same owner, this one left out.
            return [.. OnOwner(r)
                .Where(x => x.Charge.Id != r.Charge.Id)
                .Select(x => new string[] { CellOf(x, "charge"), CellOf(x, "state"), BillingPage.Amount(x.Charge) })];
        }

        /// <summary>
        /// Lines on the same owner are looked for only among the rows the view holds, so a search
        /// can make them look fewer. Before any rows are shown there are none.
        /// </summary>
        IEnumerable<BillingRow> OnOwner(BillingRow r)
            => (page.View?.Source ?? Array.Empty<object>())
                .Cast<BillingRow>()
                .Where(x => x.Charge.OwnerKind == r.Charge.OwnerKind && x.Charge.OwnerRef == r.Charge.OwnerRef);

        static string Dash(string s) => s.Length == 0 ? "—" : s;
    }
}
