/*
 * Sealed exception that pairs a message with an inner exception through the base Exception
 * constructor.
 */
namespace Ixrito.Chat.OpenAI;

using System;

public sealed class ChatTransportException : Exception
{
    public ChatTransportException(string message, Exception inner) : base(message, inner)
    {
    }
}
