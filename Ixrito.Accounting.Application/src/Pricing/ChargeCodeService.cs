using Ixrito.Accounting.Application.Ledger;

namespace Ixrito.Accounting.Application.Pricing;

/// <summary>The charge-code roster, and the writes on it.</summary>
public sealed class ChargeCodeService(IBook book)
{
    /// <summary>
    /// Retired codes stay in this list, unlike in SearchAsync.
    /// </summary>
    public async Task<IReadOnlyList<ChargeCode>> RosterAsync(string query, CancellationToken ct = default)
    {
        var roster = await book.ChargeCodesAsync(ct).ConfigureAwait(false);
        // An empty query returns the roster as read; any other query is matched as a substring of
        // the code or name, ignoring letter case.
        return query.Length == 0
            ? roster
            : [.. roster.Where(c =>
                c.Code.Contains(query, StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>
    /// Certain charge codes by id, duplicates dropped, fetched in a single book read.
    /// No ids means no read at all.
    /// </summary>
    public Task<IReadOnlyList<ChargeCode>> ByIdsAsync(
        IReadOnlyCollection<string> ids,
        CancellationToken ct = default) =>
        ids.Count == 0
            ? Task.FromResult<IReadOnlyList<ChargeCode>>(Array.Empty<ChargeCode>())
            : book.ChargeCodesByIdsAsync([.. ids.Distinct(StringComparer.Ordinal)], ct);

    /// <summary>
    /// The lookups a tariff's charge rows draw from. Code prefixes first, in code order,
    /// then name prefixes after them, in code order again. Retired codes are not offered,
    /// and blank text or a limit of zero or less offers nothing.
    ///
    /// This filters the roster from a single book read.
    /// </summary>
    public async Task<IReadOnlyList<ChargeCode>> SearchAsync(
        string text,
        int limit = 20,
        CancellationToken ct = default)
    {
        // The text is trimmed before matching, so "  dry" searches for "dry", and text that is
        // only spaces offers nothing.
        var prefix = text.Trim();
        if (prefix.Length == 0 || limit <= 0)
            return Array.Empty<ChargeCode>();

        var roster = (await book.ChargeCodesAsync(ct).ConfigureAwait(false))
            .Where(c => !c.IsRetired)
            .ToList();

        var code = roster.Where(c => c.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // Name matches leave out anything the code list already holds, so a charge whose code and
        // name both start with the text appears once.
        var name = roster.Where(c =>
            !c.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && c.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        // Take runs after the two lists are joined, so name matches fill only the places code
        // matches leave: with 25 code matches and a limit of 20, no name match is shown.
        return [.. code
            .OrderBy(c => c.Code, StringComparer.Ordinal)
            .Concat(name.OrderBy(c => c.Code, StringComparer.Ordinal))
            .Take(limit)];
    }

    /// <summary>
    /// Validation first, a write second: every refusal here is a plain sentence the user
    /// can act on from the screen. A new code must read family-number-suffix and must not
    /// exist already; an edit keeps its id and its code.
    /// </summary>
    public async Task<ChargeCodeOutcome> SaveAsync(ChargeCode code, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        var name = code.Name.Trim();
        var income = code.IncomeAccount.Trim();
        var expense = code.ExpenseAccount.Trim();

        if (name.Length == 0)
            return ChargeCodeOutcome.Refused("A charge code needs a name.");

        ChargeCode toSave;

        if (code.Id.Length == 0)
        {
            // A new code: the code is the id, and a code that is already taken is refused.
            var typed = code.Code.Trim();
            // The pattern accepts upper case only, so the typed text is upper-cased before
            // matching: "dry-100-lh" passes and is saved as DRY-100-LH.
            if (!CodeFormat.IsMatch(typed.ToUpperInvariant()))
                return ChargeCodeOutcome.Refused(
                    $"\"{code.Code}\" is not a code. A code reads family-number-suffix, such as DRY-100-LH.");

            var upper = typed.ToUpperInvariant();
            var existing = await book.ChargeCodesAsync(ct).ConfigureAwait(false);
            // Both the id and the code are compared, so a code is refused if it matches a stored
            // id exactly or a stored code in any letter case.
            if (existing.Any(c => c.Id == upper || string.Equals(c.Code, upper, StringComparison.OrdinalIgnoreCase)))
                return ChargeCodeOutcome.Refused($"{upper} exists already. Edit it, or pick another number.");

            // A new code's id and code are both the upper-cased typed text, so the two never
            // differ for codes created here.
            toSave = new ChargeCode(upper, upper, name, income, expense, IsRetired: false, TariffCount: 0);
        }
        else
        {
            // An edit keeps its id and its code: lines already rated name it.
            var stored = (await book.ChargeCodesByIdsAsync([code.Id], ct).ConfigureAwait(false)).FirstOrDefault();
            if (stored is null)
                return ChargeCodeOutcome.Refused($"No charge code {code.Id} to edit.");
            // The stored code and the incoming code are compared ordinally after trimming, so even
            // a change of letter case is refused.
            if (!string.Equals(code.Code.Trim(), stored.Code, StringComparison.Ordinal))
                return ChargeCodeOutcome.Refused(
                    $"{stored.Code} keeps its code: lines already rated name it. Retire it and create another code instead.");

            // Only the name and the two accounts change on an edit; every other field, including
            // retirement, is carried over from the stored record.
            toSave = stored with { Name = name, IncomeAccount = income, ExpenseAccount = expense };
        }

        // The income account is required; a cost account is checked only when one is given.
        var accounts = (await book.AccountsAsync(ct).ConfigureAwait(false))
            .ToDictionary(a => a.Code, StringComparer.Ordinal);

        if (AccountRefusal(accounts, income, AccountKind.Income, "Income") is { } incomeRefusal)
            return ChargeCodeOutcome.Refused(incomeRefusal);

        // An empty cost account is allowed and skips the check, while an empty income account is
        // refused inside AccountRefusal.
        if (expense.Length > 0
            && AccountRefusal(accounts, expense, AccountKind.Expense, "Cost") is { } expenseRefusal)
            return ChargeCodeOutcome.Refused(expenseRefusal);

        return ChargeCodeOutcome.Of(await book.SaveChargeCodeAsync(toSave, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// The accounts a charge-code editor may offer: right kind, not archived, not the
    /// parent of another account, in code order.
    /// </summary>
    public async Task<IReadOnlyList<Account>> AccountChoicesAsync(
        AccountKind kind,
        CancellationToken ct = default)
    {
        var accounts = await book.AccountsAsync(ct).ConfigureAwait(false);
        // Any account named as another's parent is a heading, even when that parent is archived or
        // of another kind.
        var headings = accounts.Where(a => a.ParentCode is not null).Select(a => a.ParentCode!).ToHashSet(StringComparer.Ordinal);

        return [.. accounts
            .Where(a => a.Kind == kind && !a.IsArchived && !headings.Contains(a.Code))
            .OrderBy(a => a.Code, StringComparer.Ordinal)];
    }

    /// <summary>
    /// The family prefix of a charge code: the segment before the first dash, trimmed and
    /// upper-cased, or "" when there is none.
    /// </summary>
    public static string FamilyOf(string code)
    {
        var dash = code.IndexOf('-');
        // A dash at index 0 counts as no family: "-100" gives "", and "dry -100" gives "DRY".
        return dash <= 0 ? "" : code[..dash].Trim().ToUpperInvariant();
    }

    /// <summary>null when the account is one the code may post to; the refusing sentence otherwise.</summary>
    private static string? AccountRefusal(
        IReadOnlyDictionary<string, Account> accounts,
        string code,
        AccountKind kind,
        string what)
    {
        if (code.Length == 0)
            return $"{what} needs an account.";

        // Account codes are matched ordinally, so a difference in letter case reports the account
        // as missing.
        if (!accounts.TryGetValue(code, out var account))
            return $"{what} posts to {code}, and the chart has no account {code}.";

        if (account.IsArchived)
            return $"{what} posts to {code} {account.Name}, which is archived.";

        return account.Kind == kind
            ? null
            : $"{what} posts to {code} {account.Name}, a {account.Kind} account; it needs an {kind} account.";
    }

    public Task RetireAsync(string id, CancellationToken ct = default) =>
        book.RetireChargeCodeAsync(id, ct);

    /// <summary>
    /// The note the form shows under the accounts: "no tariff uses this code" or the
    /// count, so a user editing a code sees what it touches.
    /// </summary>
    public static string EditNote(ChargeCode code) =>
        code.TariffCount == 0
            ? "No tariff uses this code yet."
            : $"{code.TariffCount} tariffs use this code. Editing it does not restate lines already rated.";

    private static readonly System.Text.RegularExpressions.Regex CodeFormat =
        new(@"^[A-Z]{3}-[0-9]{3}-[A-Z]{2,3}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
