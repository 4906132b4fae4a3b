/*
 * Shared markup enumerations; every member has an explicit integer value, so stored numbers keep
 * their meaning if members move.
 */
namespace Ixrito.Markup;

public enum PatternKind
{
    Form = 0,
    View = 1,
    Dialog = 2
}

public enum PatternRegionKind
{
    Slot = 0,
    Component = 1,
    Code = 2
}

/// <summary>
/// Values rise from None to Organization as the scope widens.
/// </summary>
public enum SecurityDepth
{
    None = 0,
    Own = 1,
    BusinessUnit = 2,
    Subtree = 3,
    Organization = 4
}

public enum ShellTargetKind
{
    Entity = 0,
    Form = 1,
    Section = 2,
    Url = 3
}
