namespace Ixrito.Administration.Application;

/// <summary>
/// NoEdition, Locked and Open are the session states the console can be in.
/// </summary>
public enum SessionMode
{
    NoEdition,
    Locked,
    Open
}
