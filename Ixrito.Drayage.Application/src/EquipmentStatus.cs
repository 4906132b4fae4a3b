namespace Ixrito.Drayage.Application;

/// <summary>
/// How eligible one unit is to be assigned: on hire, off hire and due back, in the shop, or idle.
/// </summary>
public enum EquipmentStatus
{
    /// <summary>
    /// Member order sets each status's underlying number, so append new states rather than reorder.
    /// </summary>
    OnHire,
    OffHireDue,
    InShop,
    Idle,
}
