namespace Ixrito.Accounting.Application.Ledger;

/// <summary>A node of the displayed account tree.</summary>
public sealed class AccountTreeNode(Account account)
{
    public Account Account { get; } = account;
    public List<AccountTreeNode> Children { get; } = new();

    /// <summary>True when the node is shown only as an ancestor of a search match.</summary>
    public bool IsContextOnly { get; set; }
}

/// <summary>Chart-of-accounts use-cases: a searchable tree and archive/delete rules (US-001/US-002).</summary>
public sealed class AccountService(IBook book)
{
    /// <summary>
    /// Builds the account tree. An empty <paramref name="query"/> shows every account of the selected
    /// filter; a non-empty one shows the matches plus all of their ancestors (US-001).
    /// </summary>
    public async Task<IReadOnlyList<AccountTreeNode>> TreeAsync(
        AccountFilter filter, string query, CancellationToken ct = default)
    {
        var all = (await book.AccountsAsync(ct).ConfigureAwait(false))
            .Where(a => filter switch
            {
                AccountFilter.Active => !a.IsArchived,
                AccountFilter.Archived => a.IsArchived,
                _ => true
            })
            .ToList();
        // Throws on a duplicate code; codes are assumed unique within the filtered list.
        var byCode = all.ToDictionary(a => a.Code);
        var keep = new HashSet<string>(); // codes shown
        foreach (var match in all.Where(a => Matches(a, query)))
        {
            keep.Add(match.Code);
            // The walk stops when a parent is missing from the filtered list, e.g. an archived
            // parent under the Active filter, so that branch is cut there. A parent cycle would
            // loop forever.
            for (var parent = match.ParentCode; parent is not null && byCode.TryGetValue(parent, out var p);
                 parent = p.ParentCode)
            {
                keep.Add(p.Code); // every ancestor up to the root
            }
        }

        var nodes = all.Where(a => keep.Contains(a.Code))
            .ToDictionary(a => a.Code, a => new AccountTreeNode(a) { IsContextOnly = !Matches(a, query) });
        var roots = new List<AccountTreeNode>();
        // Ordinal order by code fixes the order of siblings and roots; a parent need not come
        // first because every node already exists in the dictionary.
        foreach (var node in nodes.Values.OrderBy(n => n.Account.Code, StringComparer.Ordinal))
        {
            if (node.Account.ParentCode is { } parentCode && nodes.TryGetValue(parentCode, out var parent))
            {
                parent.Children.Add(node);
            }
            else
            {
                // An account whose parent was filtered out or never kept becomes a root.
                roots.Add(node);
            }
        }

        return roots;
    }

    /// <summary>
    /// Archives an account when Core allows removing it; otherwise returns the Core's user-facing rule message
    /// and leaves the account untouched, for the app to point the manager to archival (US-002).
    /// </summary>
    /// <returns>The rule message, or <c>null</c> when the account was archived.</returns>
    public async Task<string?> DeleteAsync(Account account, CancellationToken ct = default)
    {
        // A non-null rule blocks the archive and is returned as the message.
        if (account.DeleteRule is { } rule)
        {
            return rule;
        }

        await book.ArchiveAccountAsync(account.Code, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>Archives an account (prefer this to deletion whenever an account has been used, US-002).</summary>
    public Task ArchiveAsync(string code, CancellationToken ct = default) => book.ArchiveAccountAsync(code, ct);

    private static bool Matches(Account account, string query) =>
        query.Length == 0
        || account.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
        || account.Code.Contains(query, StringComparison.OrdinalIgnoreCase);
}
