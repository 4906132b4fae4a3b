namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// A person a message is addressed to: an email address plus, when known, a display name.
/// <para>
/// <paramref name="Name"/> is nullable, not empty: an address stored without a name has none.
/// </para>
/// </summary>
public sealed record Recipient(string Address, string? Name = null)
{
    /// <summary><c>"Ana Ejemplo &lt;ana@mail.example&gt;"</c> when named, else just the address.</summary>
    public override string ToString() => Name is null ? Address : $"{Name} <{Address}>";
}
