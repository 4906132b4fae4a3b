namespace Ixrito.Application;

/// <summary>
/// Who is at the console right now.
/// </summary>
public interface IOperatorIdentity
{
    /// <summary>
    /// The operator's name, read fresh on each access rather than fixed.
    /// </summary>
    string Name { get; }
}
