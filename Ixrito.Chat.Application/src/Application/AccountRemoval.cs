namespace Ixrito.Chat.Application;

/// <summary>What happened when an account was asked to be removed.</summary>
public enum AccountRemoval
{
    /// <summary>
    /// Refused means nothing changed; DraftDiscarded means only an unsaved account was dropped.
    /// </summary>
    Refused,
    DraftDiscarded,
    Removed
}
