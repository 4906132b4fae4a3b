using System.Collections.Generic;

namespace Ixrito.Drayage.Application;

/// <summary>
/// What is offered to a customer (QT-1), recorded before anything is dispatched: a quote or a price sheet, its
/// customer, how long the offer holds, the lane and equipment it prices, and where it stands. A quote that is
/// booked carries the booking's reference.
/// Record equality compares Parties by list reference, not by contents.
/// </summary>
/// <param name="Ref">The quote's reference, <c>Q-000123</c>.</param>
/// <param name="CustomerRef">The customer's own reference for the offer.</param>
/// <param name="Kind">A quote, or a price sheet, which carries no containers.</param>
/// <param name="CustomerOrganizationId">The customer in Accounting; empty when none is named yet.</param>
/// <param name="ValidUntil">The last day the offer holds; null means no expiry.</param>
/// <param name="LaneCode">The lane priced, or null for an ad hoc quote.</param>
/// <param name="Equipment">The equipment the quote prices, e.g. <c>40HC</c>.</param>
/// <param name="ContainersExpected">How many containers the customer expects to move.</param>
/// <param name="Status">Where the quote is in its life (<see cref="QuoteService.Transitions"/>).</param>
/// <param name="BookingRef">The booking it became, once converted.</param>
/// <param name="ChangedAt">When the record last changed.</param>
/// <param name="Parties">The parties named on the quote, by role.</param>
public sealed record Quote(
    string Ref,
    string CustomerRef,
    QuoteKind Kind,
    string CustomerOrganizationId,
    System.DateOnly? ValidUntil,
    string? LaneCode,
    string Equipment,
    int ContainersExpected,
    QuoteStatus Status,
    string? BookingRef,
    System.DateTimeOffset? ChangedAt,
    IReadOnlyList<RecordParty>? Parties)
{
    /// <summary>
    /// Returns an empty list when Parties is null, so callers can enumerate parties without a null
    /// check.
    /// </summary>
    public IReadOnlyList<RecordParty> PartyList => Parties ?? System.Array.Empty<RecordParty>();
}

/// <summary>
/// One container line of a quote: how many containers of one size the quote prices, with a note on their
/// condition. <c>Seq</c> is the line's place in the quote's own numbering, 1-based.
/// </summary>
/// <param name="QuoteRef">The quote's own reference.</param>
/// <param name="Seq">The line number (1-based).</param>
/// <param name="Size">The containers' size and type.</param>
/// <param name="Qty">How many containers of that size.</param>
/// <param name="Note">Their condition or any other note.</param>
public sealed record QuoteContainer(string QuoteRef, int Seq, string Size, int Qty, string Note)
{
    /// <summary>The line's id, <c>{QuoteRef}:{Seq}</c>: what a per-container charge names as its container line.</summary>
    public string Id => $"{QuoteRef}:{Seq}";
}

/// <summary>
/// One quote as the list shows it: the offer, who it is with, its lane, and how many charges it carries and
/// of what weight.
/// </summary>
/// <param name="Quote">The quote itself.</param>
/// <param name="Customer">The customer, or null when none is named or Accounting does not know it.</param>
/// <param name="Lane">The lane the quote names, or null.</param>
/// <param name="ChargeCount">How many charges the quote carries, in any status.</param>
/// <param name="PendingCount">How many of them are not yet invoiced.</param>
/// <param name="Value">The net of every charge.</param>
/// <param name="NotYetInvoiced">The net of the charges not yet invoiced.</param>
/// <param name="ContainerLines">How many container lines the quote carries.</param>
/// <param name="PastValid">A sent quote whose valid-until day has passed.</param>
public sealed record QuoteRow(
    Quote Quote,
    OrganizationSummary? Customer,
    Lane? Lane,
    int ChargeCount,
    int PendingCount,
    decimal Value,
    decimal NotYetInvoiced,
    int ContainerLines,
    bool PastValid);

/// <summary>
/// What a quote save or status move settled: the stored quote, or what was refused.
/// </summary>
/// <param name="Quote">The quote, or <see langword="null"/> when nothing was stored.</param>
/// <param name="Refusal">What was refused, or <see langword="null"/> when nothing was refused.</param>
public sealed record QuoteSaved(Quote? Quote, string? Refusal = null)
{
    /// <summary>Whether something was stored at all.</summary>
    public bool Stored => Quote is not null;
}

/// <summary>
/// Thrown by the quote store when a new quote lands on a reference another quote already has; the service turns
/// it into <see cref="QuoteService.RefTaken"/>.
/// </summary>
public sealed class QuoteRefTakenException : InvalidOperationException
{
    /// <summary>This text matches RefTaken, so the two read the same wherever either is shown.</summary>
    public QuoteRefTakenException() : base(QuoteService.RefTaken) { }
}

/// <summary>
/// One person a party picker offers for an organization: the contact, the role they hold there, and how to
/// reach them.
/// </summary>
public sealed record PartyContact(string Id, string Name, string Role, string? Phone, string? Email);
