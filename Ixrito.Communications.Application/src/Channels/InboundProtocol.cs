namespace Ixrito.Communications.Application.Channels;

/// <summary>How an inbound binding pulls messages off its mailbox.</summary>
public enum InboundProtocol
{
    Imap,
    /// <summary>
    /// Pairs with AfterFetch.DeleteFromServer, the post-fetch action documented for POP3.
    /// </summary>
    Pop3,
}
