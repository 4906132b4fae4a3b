namespace Ixrito.Platform.Client;

/// <summary>Mirrors the server's <c>AppView</c>.</summary>
public sealed record AppView(string Id, string Name, string EnvironmentId, string CurrentPublishedVersionId);

/// <summary>Mirrors the server's <c>CreatedAppView</c> returned when an app
/// is created.</summary>
public sealed record CreatedAppView(string Id, string EnvironmentId, string Name);

/// <summary>Mirrors the server's <c>PublishedVersionView</c> for a published
/// app version.</summary>
public sealed record PublishedVersionView(string Id, int Number, DateTime CreatedAt, string CreatedBy);
