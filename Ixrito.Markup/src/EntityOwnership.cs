namespace Ixrito.Markup;

/// <summary>
/// Declares two ownership modes, None or owned by a user or team.
/// </summary>
public enum EntityOwnership
{
    None,
    UserOrTeam,
}
