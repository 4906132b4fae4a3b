using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>Persists a record's charge lines as one list under that record. The ids the caller names are
/// never trusted: the owner re-reads the charges under its own id and keeps, edits or removes only those,
/// never another record's, and never one an invoice has taken.
/// <para>
/// One swap of the whole list is not atomic — a charge created before a later save fails leaves the
/// earlier ones saved. Saving the list again puts a half-written list right.
/// </para></summary>
public static class ChargeLines
{
    public const string LineInvalid = "Each charge needs a code, a quantity above zero, and a rate of zero or more.";
    public const string UnitUnknown = "A charge's unit is one of container, move, day, mile, hour or each.";
    public const string PayeeRequired = "An expense line needs its payee — the driver or subcontractor it pays.";
    public const string ContainerLineRequired = "A container charge names its container. Pick the container line it is for.";
    public const string ContainerLineNotOwn = "That container line is not one of this record's. Pick one of its own.";

    /// <summary>What keeps a charge list from being saved at all, or <c>null</c> when it can be. Which
    /// container line a container charge belongs to is the owner's to check, but each line's code, quantity,
    /// rate, unit and payee are checked here.</summary>
    public static string? Refusal(IReadOnlyList<ChargeLineInput> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Quantity must be strictly positive while a rate of zero is allowed, so a no-charge line
        // still saves with an amount of zero.
        if (lines.Any(l => string.IsNullOrWhiteSpace(l.ChargeCodeId) || l.Qty <= 0 || l.Rate < 0))
        {
            return LineInvalid;
        }

        // A blank or whitespace unit is accepted and saved as empty; a non-blank unit must match
        // the list exactly after trimming, case included, so "Day" is refused.
        if (lines.Any(l => l.Unit.Trim().Length > 0 && !Units.Contains(l.Unit.Trim())))
        {
            return UnitUnknown;
        }

        // This requires a payee on any expense line, even on a booking, where Direction later
        // turns it into an income with no payee.
        return lines.Any(l => l.Direction == ChargeDirection.Expense && string.IsNullOrWhiteSpace(l.PayeeId))
            ? PayeeRequired
            : null;
    }

    /// <summary>Saves the whole charge list under the owner: its own lines are edited, new lines created and
    /// own lines left out of the list removed, invoiced ones excepted. When <paramref name="ownerLines"/> is
    /// given, each container charge must name one of those container lines. Returns the refusal, or
    /// <c>null</c> once saved.</summary>
    public static async Task<string?> SaveAsync(
        IChargeStore store, ChargeOwnerKind kind, string ownerRef,
        IReadOnlyList<ChargeLineInput> lines, CancellationToken ct = default, IReadOnlyCollection<string>? ownerLines = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        var refusal = Refusal(lines);
        if (refusal is not null)
        {
            return refusal;
        }

        // The existing lines under this record, keyed by id. A line whose id is here may be edited or
        // removed; a line with no id is a new line.
        var own = (await store.ForOwnerAsync(kind, ownerRef, ct).ConfigureAwait(false))
            .ToDictionary(c => c.Id, StringComparer.Ordinal);

        if (ownerLines is not null)
        {
            // Only new lines and this record's own lines are checked; a foreign id is skipped
            // later anyway, so it cannot block the save with a container refusal.
            var containerLines = lines.Where(l => l.Scope == ChargeScope.PerContainer && (l.Id is null || own.ContainsKey(l.Id))).ToList();
            if (containerLines.Any(l => string.IsNullOrWhiteSpace(l.ContainerLineId)))
            {
                return ContainerLineRequired;
            }
            // The container line id is trimmed before the lookup, the same trim Anchor stores, so
            // " c1 " passes when the owner has "c1".
            if (containerLines.Any(l => !ownerLines.Contains(l.ContainerLineId.Trim())))
            {
                return ContainerLineNotOwn;
            }
        }

        // Ids of own lines seen in the input, invoiced ones included; anything not collected here
        // is a deletion candidate.
        var kept = new HashSet<string>(StringComparer.Ordinal);
        var line = 0;
        foreach (var input in lines)
        {
            // Line numbers follow the input order, counting every input, including invoiced and
            // dropped ones, so numbering can skip: an invoiced second input leaves its stored
            // number and the third becomes 3.
            line++;
            // A caller-supplied id counts only when it is already under this owner; the lookup
            // uses ordinal matching, so an id differing only in case is treated as foreign and
            // dropped.
            if (input.Id is { } id && own.TryGetValue(id, out var existing))
            {
                kept.Add(id);
                if (existing.State == ChargeState.Invoiced)
                {
                    // Nothing is rewritten, not even its line number, so an invoiced charge keeps
                    // its amount and position.
                    continue;                       // an invoice owns it now — kept, but not rewritten
                }

                var (direction, payee) = Direction(kind, input);
                var (scope, container) = Anchor(input, existing);
                await store.SaveAsync(existing with
                {
                    Line = line,
                    ChargeCodeId = input.ChargeCodeId,
                    Description = input.Description.Trim(),
                    Qty = input.Qty,
                    Unit = input.Unit.Trim(),
                    Rate = input.Rate,
                    Amount = input.Qty * input.Rate,
                    Direction = direction,
                    PayeeId = payee,
                    Scope = scope,
                    ContainerLineId = container,
                    Provenance = input.Provenance ?? existing.Provenance,
                }, ct).ConfigureAwait(false);
            }
            else if (input.Id is null)
            {
                var (direction, payee) = Direction(kind, input);
                var (scope, container) = Anchor(input, null);
                // The amount is quantity times rate, e.g. 3 days at 150 gives 450; a new line
                // starts open and takes "Unrated" when no provenance is sent.
                await store.SaveAsync(new Charge(
                    Charge.NewId(kind, ownerRef), kind, ownerRef, line, input.ChargeCodeId, scope,
                    direction, input.Qty * input.Rate, ChargeState.Pending, input.Provenance ?? "Unrated", null,
                    input.Description.Trim(), input.Qty, input.Unit.Trim(), input.Rate, null, payee, container), ct).ConfigureAwait(false);
            }
            // An id that is not one of ours is dropped rather than guessed at.
        }

        // Own lines the list left out are deleted, except invoiced ones, which stay even when the
        // caller omits them. Lines whose id matched are in kept, so they survive whether or not
        // they were rewritten.
        foreach (var dropped in own.Values.Where(c => !kept.Contains(c.Id) && c.State != ChargeState.Invoiced))
        {
            await store.DeleteAsync(dropped.Id, ct).ConfigureAwait(false);
        }
        return null;

        // The container line an order's charge belongs to — and for a record with no container lines, the
        // scope and anchor a charge already had, taking the input's only when there is none.
        (ChargeScope Scope, string Container) Anchor(ChargeLineInput input, Charge? stored) =>
            ownerLines is null
                ? (stored?.Scope ?? input.Scope, stored?.ContainerLineId ?? input.ContainerLineId.Trim())
                : input.Scope == ChargeScope.PerContainer
                    ? (ChargeScope.PerContainer, input.ContainerLineId.Trim())
                    : (ChargeScope.Header, "");
    }

    /// <summary>The units a code may be billed in.</summary>
    public static IReadOnlyList<string> Units { get; } = ["container", "move", "day", "mile", "hour", "each"];

    /// <summary>Only an order's expense line is an expense with a payee; every other line is an income with
    /// no payee, whatever else the request sent.</summary>
    internal static (ChargeDirection Direction, string PayeeId) Direction(ChargeOwnerKind kind, ChargeLineInput input) =>
        kind is ChargeOwnerKind.Order && input.Direction == ChargeDirection.Expense
            ? (ChargeDirection.Expense, input.PayeeId.Trim())
            : (ChargeDirection.Income, "");
}

/// <summary>The charge-code merge both the order and the booking read of their own — kept here so the two
/// can never default to different code lists.</summary>
internal static class ChargeCodeMerge
{
    /// <summary>Live codes first, then any code a saved line still uses that the live set no longer has, so
    /// that line stays selectable; ordered by code.</summary>
    public static IReadOnlyList<ChargeCodeSummary> Of(IReadOnlyList<ChargeCodeSummary> live, IReadOnlyList<ChargeCodeSummary> used) =>
        [.. live.Concat(used).DistinctBy(c => c.Id).OrderBy(c => c.Code, StringComparer.OrdinalIgnoreCase)];
}
