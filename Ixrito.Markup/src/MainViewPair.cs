namespace Ixrito.Markup;

/// <summary>Row of a label, key, derived and literal value, with display flags.</summary>
public sealed record MainViewPair(string Label, string Key, string Derive, string Literal, bool Mono, bool IsDerived);
