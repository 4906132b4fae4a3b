/*
 * Immutable records carrying a tariff with its party and rate lines, an all-optional draft of
 * tariff fields, and a save result with an optional refusal.
 */
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

public sealed record TariffRateLine(Rate Rate, string Pair);

public sealed record TariffRow(
    Tariff Tariff,
    string Party,
    IReadOnlyList<TariffRateLine> Lines)
{
    /// <summary>
    /// Computed from Lines on every read, so it always matches the list length.
    /// </summary>
    public int Rates => Lines.Count;
}

public sealed record TariffDraft(
    string? Id,
    TariffDirection? Direction,
    string? PartyOrganizationId,
    string? Market,
    DateOnly? From, DateOnly? To,
    string? Note);

public sealed record TariffSaved(Tariff Tariff, string? Refusal);
