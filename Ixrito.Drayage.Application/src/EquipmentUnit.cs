namespace Ixrito.Drayage.Application;

/// <summary>One unit of the fleet, with its hire dates, rate and last known place.</summary>
/// <param name="Num">The car number.</param>
/// <param name="Kind">The equipment kind.</param>
/// <param name="Pool">The holder's pool code.</param>
/// <param name="Status">The stored status.</param>
/// <param name="OnHireSince">The date the unit went on hire.</param>
/// <param name="Rate">The per-day rate.</param>
/// <param name="LastInspection">The last inspection date.</param>
/// <param name="LastKnown">The last known place of the unit.</param>
/// <param name="InShopSince">The shop-since date while the unit is in shop.</param>
/// <param name="ChangedAt">When the unit was last changed.</param>
/// <param name="ReturnBy">The return date while on hire; once passed, the unit is off hire due.</param>
public sealed record EquipmentUnit(
    string Num,
    string Kind,
    string Pool,
    EquipmentStatus Status = EquipmentStatus.Idle,
    System.DateOnly? OnHireSince = null,
    decimal Rate = 0,
    System.DateOnly? LastInspection = null,
    string LastKnown = "",
    System.DateOnly? InShopSince = null,
    System.DateTimeOffset? ChangedAt = null,
    System.DateOnly? ReturnBy = null)
{
    /// <summary>Folds the return date in: a unit on hire whose date has passed reads as off-hire-due.</summary>
    public EquipmentUnit AsOf(System.DateOnly today) =>
        Status == EquipmentStatus.OnHire && ReturnBy is { } due && due <= today
            ? this with { Status = EquipmentStatus.OffHireDue }
            : this;

    /// <summary>True while the unit is out on hire, due-off or not.</summary>
    public bool OnHire => Status is EquipmentStatus.OnHire or EquipmentStatus.OffHireDue;

    /// <summary>Days since it was put on hire, or no count when it is not on hire.</summary>
    public int? DaysOnHire(System.DateOnly today) =>
        OnHire && OnHireSince is { } since ? today.DayNumber - since.DayNumber : null;

    /// <summary>The status label its badges show, from the status value.</summary>
    public static string Label(EquipmentStatus status) => status switch
    {
        EquipmentStatus.OnHire => "On hire",
        EquipmentStatus.OffHireDue => "Off-hire due",
        EquipmentStatus.InShop => "In shop",
        _ => "Idle",
    };

    /// <summary>The unit card's short date, for example 10 Apr, or the em dash when the date is empty.</summary>
    public static string Short(System.DateOnly? date) =>
        date?.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
}
