using Ixrito.Accounting.Application.Parties;
using LifecycleStatus = Ixrito.Accounting.Application.Parties.PartyStatus;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>The seller's or the bill-to's organization, checked before anything is raised against it: it must
/// exist, be active, and carry the <i>enabled, active</i> role the document is for.</summary>
internal static class Party
{
    /// <summary>
    /// Returns the organization and role as far as they were found, so a caller can show which one
    /// failed; Reason is null only when both pass.
    /// </summary>
    public static async Task<(Organization? Org, PartyRole? Role, string? Reason)> RoleAsync(
        IBook book, string organizationId, PartyRoleKind kind, CancellationToken ct)
    {
        // Only the first match is used, so a duplicate ID still yields one organization.
        var found = await book.OrganizationsByIdsAsync([organizationId], ct).ConfigureAwait(false);
        if (found.Count == 0) return (null, null, $"No organization {organizationId}.");
        var org = found[0];

        if (org.Status != LifecycleStatus.Active)
            return (org, null, $"{org.Name} is inactive. Make it active before raising a document for it.");

        // A disabled role of the right kind counts as absent, while an enabled but inactive one
        // gets its own reason below.
        var role = org.Roles.FirstOrDefault(r => r.Kind == kind && r.IsEnabled);
        if (role is null)
            return (org, null, $"{org.Name} is not a {kind.ToString().ToLowerInvariant()}. Enable the {kind} role on it first.");

        return role.Status != LifecycleStatus.Active
            ? (org, role, $"{org.Name}'s {kind} role is inactive.")
            : (org, role, null);
    }

    /// <summary>Turns "Net 30" / "Net 0" / "Due on receipt" / "End of month" into a due date from the issue date,
    /// or <see langword="null"/> for terms it doesn't model ("2% 10 Net 30"), leaving the due date to the operator.</summary>
    public static DateOnly? DueFrom(string terms, DateOnly issued)
    {
        var t = terms.Trim();
        if (t.Equals("Due on receipt", StringComparison.OrdinalIgnoreCase)) return issued;
        // Last day of the issue month, e.g. issued 2024-02-10 gives 2024-02-29.
        if (t.Equals("End of month", StringComparison.OrdinalIgnoreCase))
            return new DateOnly(issued.Year, issued.Month, DateTime.DaysInMonth(issued.Year, issued.Month));

        // Accepts only exactly "Net" plus a whole number, e.g. "net 30" from 1 March gives 31
        // March; negatives, "Net" alone or extra words give null.
        var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && parts[0].Equals("Net", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(parts[1], out int days) && days >= 0
                ? issued.AddDays(days)
                : null;
    }
}
