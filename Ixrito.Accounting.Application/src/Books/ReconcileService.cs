using System.Linq;

namespace Ixrito.Accounting.Application.Books;

/// <summary>
/// Statement reconciliation as pure functions + hosting service, split so the arithmetic is
/// testable without a host and the I/O does only the I/O. <see cref="Accept"/> and
/// <see cref="Undo"/> reshape the session the page holds; the work that commits is one call
/// through the engine (<see cref="FinishAsync"/>).
/// </summary>
public sealed class ReconcileService(IBook book)
{
    /// <summary>Opens the session for a reconciliation the tenant holds.</summary>
    public Task<Reconciliation> OpenAsync(string id, CancellationToken ct = default)
        => book.ReconciliationAsync(id, ct);

    /// <summary>The matcher's proposals for a session — advisory, one command away from the desk.</summary>
    public Task<IReadOnlyList<MatchProposal>> ProposalsAsync(string id, CancellationToken ct = default)
        => book.MatchProposalsAsync(id, ct);

    /// <summary>A proposal accepted: the bank line holds its ledger entry.</summary>
    public static Reconciliation Accept(Reconciliation session, MatchProposal proposal) => session with
    {
        Lines = new EquatableList<BankLine>(session.Lines.Select(l =>
            l.Id == proposal.BankLineId ? l with { MatchedEntryId = proposal.EntryId } : l))
    };

    /// <summary>A held line released — the undo of an accept.</summary>
    public static Reconciliation Undo(Reconciliation session, string bankLineId) => session with
    {
        Lines = new EquatableList<BankLine>(session.Lines.Select(l =>
            l.Id == bankLineId ? l with { MatchedEntryId = null } : l))
    };

    /// <summary>
    /// Finishes the session through the engine. Refuses (returns the reason, writes nothing)
    /// while the statement still shows an unexplained <see cref="Reconciliation.Difference"/>.
    /// </summary>
    public async Task<string?> FinishAsync(Reconciliation session, CancellationToken ct = default)
    {
        // Guard first so a refused finish writes nothing: the reason comes back as text and the
        // engine is never called. The amount is shown without sign, so a difference of -12.5 and
        // one of 12.5 both read "12.50 is still unexplained." under the N2 format.
        if (!session.CanFinish)
            return $"{Math.Abs(session.Difference):N2} is still unexplained.";

        // The engine call commits the whole session; a null result is how the caller tells success
        // from refusal, so it must come only after this await completes without throwing.
        await book.FinishReconciliationAsync(session.Id, ct).ConfigureAwait(false);
        return null;
    }
}
