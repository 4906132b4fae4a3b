namespace Ixrito.Platform.Client;

/// <summary>Mirrors the server's <c>MakerPreferencesView</c> per-user maker
/// preferences.</summary>
public sealed record MakerPreferencesView(string LastEnvironmentId, List<string> RecentSolutions);
