using Ixrito.Drayage;

namespace Ixrito.Drayage.Application;

/// <summary>One fleet row: the unit, its days on hire and the containers it is carrying.</summary>
public sealed record EquipmentRow(
    EquipmentUnit Unit,
    int? Days,
    IReadOnlyList<Container> UnderContainers);

/// <summary>One save outcome: the stored unit, or none together with the refusal wording.</summary>
public sealed record EquipmentSaved(EquipmentUnit? Unit, string? Refusal = null)
{
    /// <summary>True when the unit was written.</summary>
    public bool Stored => Unit is not null;
}

/// <summary>One country row: the code and the country name.</summary>
public sealed record IsoCountry(string Code, string Name)
{
    /// <summary>The select label: the code, a middle dot, the name.</summary>
    public string ComposedLabel => $"{Code} · {Name}";
}
