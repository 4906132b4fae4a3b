namespace Ixrito.Markup;

/// <summary>Host location crumb.</summary>
public sealed record HostCrumb(string Label, string? Target = null);
