namespace Ixrito.Accounting.Application.Hosting;

/// <summary>
/// What a screen asks of its permissions port, and what it does while one is absent. Spoken once
/// here so the screens that carry the same rule cannot reword it apart.
/// <para>
/// <see cref="Allows"/> is fail-open: a screen without a port runs unscoped. <see cref="Draws"/>
/// tells whether a port is there at all, so a screen in which an action cannot be confirmed
/// shows nothing to press.
/// </para>
/// </summary>
public static class AccountingPermissions
{
    /// <summary>
    /// With no port every action passes, so a screen without one runs unscoped. Otherwise the
    /// action string goes to the port unchanged.
    /// </summary>
    public static bool Allows(this IAccountingPermissions? permissions, string action) =>
        permissions is null || permissions.IsAllowed(action);

    /// <summary>
    /// True whenever a port is present, whatever it would allow; it tells a screen whether any
    /// action can be confirmed.
    /// </summary>
    public static bool Draws(this IAccountingPermissions? permissions) => permissions is not null;
}
