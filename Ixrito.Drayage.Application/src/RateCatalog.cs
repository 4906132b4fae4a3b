
namespace Ixrito.Drayage.Application;

/// <summary>One rate row resolved for display and combobox references.</summary>
/// <param name="Rate">The rate.</param>
/// <param name="Tariff">Its tariff.</param>
/// <param name="OriginLabel">Origin for display.</param>
/// <param name="DestinationLabel">Destination for display.</param>
/// <param name="ReturnLabel">Return location for display.</param>
/// <param name="PartyName">Resolved party name.</param>
public sealed record RateRow(
    Rate Rate,
    Tariff Tariff,
    string OriginLabel,
    string DestinationLabel,
    string ReturnLabel = "",
    string PartyName = "")
{
    /// <summary>The "Sell to" cell: resolved party name, "— tenant standard" or "—".</summary>
    public string Party =>
        Tariff is null ? "—" :
        Tariff.IsStandard ? "— tenant standard" :
        PartyName.Length > 0 ? PartyName : Tariff.PartyOrganizationId;
}

/// <summary>Picker references for the editor popup.</summary>
public sealed record RateChoices(
    IReadOnlyList<Tariff> Tariffs,
    IReadOnlyList<ChargeCodeSummary> Charges,
    IReadOnlyList<Place> Ports,
    IReadOnlyList<Terminal> Terminals,
    IReadOnlyList<Zone> Zones);
