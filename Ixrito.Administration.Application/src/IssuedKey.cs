namespace Ixrito.Administration.Application;

/// <summary>Result of issuing a channel key — the plaintext exists here only.</summary>
/// <param name="Id">The new key's identifier.</param>
/// <param name="Plaintext">The key; never stored, surfaced exactly once.</param>
public sealed record IssuedKey(string Id, string Plaintext);
