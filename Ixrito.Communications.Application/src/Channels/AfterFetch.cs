namespace Ixrito.Communications.Application.Channels;

/// <summary>What to do with a message once it has been read off an inbound mailbox.</summary>
public enum AfterFetch
{
    /// <summary>Copy to a folder then remove.</summary>
    Move,

    /// <summary>Leave in place but mark read.</summary>
    MarkRead,

    /// <summary>Mark as deleted.</summary>
    Delete,

    /// <summary>Remove from the server (POP3).</summary>
    DeleteFromServer,

    /// <summary>Read and leave untouched.</summary>
    Leave,
}
