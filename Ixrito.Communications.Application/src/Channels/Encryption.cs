namespace Ixrito.Communications.Application.Channels;

/// <summary>How a channel secures its connection.</summary>
public enum Encryption
{
    /// <summary>No encryption.</summary>
    None,

    /// <summary>Upgrade via STARTTLS.</summary>
    StartTls,

    /// <summary>Wrap in TLS from the first byte.</summary>
    SslOnConnect,
}
