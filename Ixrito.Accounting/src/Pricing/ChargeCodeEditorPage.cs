using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Markup;

namespace Ixrito.Accounting.Pricing;

/// <summary>
/// Charge-code editor — a <see cref="Grid"/>. Two accounts chosen through the ledger-account picker
/// (operating income for code income, cost of revenue for code expense) and a read-only family
/// derived from the code. A retired code is not put back. The unit is drawn, not saved.
/// </summary>
public sealed class ChargeCodeEditorPage : Grid
{
    /// <summary>Controls the form describes that no column holds.</summary>
    public static IReadOnlyList<string> NotBound { get; } = ["unit: drawn, not saved; a unit on the code waits for the Basis ruling (AB#3328)"];

    /// <summary>
    /// The editor only reads codes, accounts and saves through this service; it never writes rows
    /// itself.
    /// </summary>
    private readonly ChargeCodeService _service;

    public RecordForm Form { get; }
    public ChargeCode? Editing { get; }
    public string? Refusal { get; private set; }

    public FrameDispatcher? Ui { get; set; }
    public event Action<bool>? Closed;
    public event Action<Task>? Working;

    /// <summary>
    /// A null code opens the form in create mode; a code opens it for edit, with its Id carried
    /// through to the save.
    /// </summary>
    public ChargeCodeEditorPage(ChargeCodeService service, ChargeCode? code)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Editing = code;

        Form = RecordForm.Build(AccountingContracts.Form("charge-codes.form.json"), create: code is null);
        Form.Frame.RecordNoun = "charge code";
        Form.Frame.ShowHeader(code is null ? "New charge code" : code.Code + " · " + code.Name, "", code is null ? "New" : code.IsRetired ? "Retired" : "Active");
        // Family follows every keystroke, so it always shows the family of the text in the box,
        // not of the saved code.
        Code.TextChanged += _ => Family.Text = ChargeCodeService.FamilyOf(Code.Text);
        Form.Frame.CancelRequested += () => Closed?.Invoke(false);
        Form.Frame.BackRequested += () => Closed?.Invoke(false);
        Form.Frame.SaveRequested += () => Working?.Invoke(SaveAsync());

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(Form.Frame.Root, 0, 0);
    }

    public TextBox Code => Text("code");
    public TextBox CodeName => Text("name");
    public TextBlock Family => Form.Field<TextBlock>("family") ?? throw new InvalidOperationException("charge-codes.form.json has no read-only field 'family'.");
    public CheckBox Retired => Form.Field<CheckBox>("retired");
    public LookupBox IncomeAccount => Form.Field<LookupBox>("incomeAccount");
    public LookupBox ExpenseAccount => Form.Field<LookupBox>("expenseAccount");

    public async Task LoadAsync(CancellationToken ct = default)
    {
        var income = await _service.AccountChoicesAsync(AccountKind.OperatingIncome, ct).ConfigureAwait(false);
        var expense = await _service.AccountChoicesAsync(AccountKind.CostOfRevenue, ct).ConfigureAwait(false);
        // Both account lists are fetched off the UI thread; the controls are touched only after
        // switching back to it.
        await FrameSwitch.SwitchTo(Ui);

        SetRows(IncomeAccount, income);
        SetRows(ExpenseAccount, expense);
        // Accounts are loaded into the pickers before Fill runs, so the code's saved account ids
        // find their rows when selected.
        Form.Frame.LoadRecord(() => Fill(Editing));
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // On an existing code the saved Code comes from Editing, not from the text box, so edits
        // to the code text do not reach the save.
        var outcome = await _service.SaveAsync(Read(), ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);

        // A refusal keeps the editor open with the rule shown and skips the retire step and the
        // close.
        if (outcome.Refusal is { } refusal)
        {
            Refusal = refusal;
            Form.Frame.ShowSaveRule(refusal);
            return;
        }

        // The Retired box is a set-once checkbox in this UI: retiring belongs to the explicit
        // Retire command, so a box that now reads checked and wasn't checked is that command's job.
        if (Editing is { IsRetired: false } was && Retired.IsChecked)
        {
            // Retiring runs only after a save the service accepted, and only for a code that was
            // active when the editor opened.
            await _service.RetireAsync(was.Id, ct).ConfigureAwait(false);
        }

        // The retire await resumes off the UI thread, so the switch back is needed again before
        // touching the frame.
        await FrameSwitch.SwitchTo(Ui);
        Refusal = null;
        Form.Frame.MarkSaved();
        Closed?.Invoke(true);
    }

    public override void Layout()
    {
        Form.Frame.ApplyWidth(Bounds.Width);
        base.Layout();
    }

    private void Fill(ChargeCode? c)
    {
        Code.Text = c?.Code ?? "";
        CodeName.Text = c?.Name ?? "";
        Family.Text = ChargeCodeService.FamilyOf(c?.Code ?? "");
        // An empty stored account becomes no selection, so the picker shows blank instead of
        // looking for an empty id.
        IncomeAccount.SelectedId = c?.IncomeAccount is { Length: > 0 } income ? income : null;
        ExpenseAccount.SelectedId = c?.ExpenseAccount is { Length: > 0 } expense ? expense : null;
        Retired.IsChecked = c?.IsRetired ?? false;
        // Unretiring would quietly re-expose the code's account pair, so it is not offered.
        if (c?.IsRetired == true)
        {
            Retired.IsEnabled = false;
        }
    }

    /// <summary>
    /// A new code is sent with an empty Id and not retired; the last field, shown here as zero, is
    /// not read from the form.
    /// </summary>
    private ChargeCode Read() => new(
        Editing?.Id ?? "",
        Editing?.Code ?? Code.Text,
        CodeName.Text,
        IncomeAccount.SelectedId ?? "",
        ExpenseAccount.SelectedId ?? "",
        Editing?.IsRetired ?? false,
        0);

    // The picker expects rows whose first text is the code, phrased with the names this form uses.
    private static void SetRows(LookupBox box, IEnumerable<Account> accounts)
    {
        box.Rows.Clear();
        box.Rows.AddRange(accounts.Select(a => (object?)new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // The same code fills the id, account-code and code keys, so the picker finds it under
            // any of those names.
            ["_id"] = a.Code,
            ["accountCode"] = a.Code,
            ["code"] = a.Code,
            ["name"] = a.Name,
        }));
    }

    /// <summary>
    /// A missing field throws at first use, so a form file that lost a key fails loudly instead of
    /// binding nothing.
    /// </summary>
    private TextBox Text(string key) => Form.Field<TextBox>(key)
        ?? throw new InvalidOperationException($"charge-codes.form.json has no text field '{key}'.");
}
