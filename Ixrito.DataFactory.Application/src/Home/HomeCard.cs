namespace Ixrito.DataFactory.Application.Home;

/// <summary>
/// A single "at a glance" tile on the Home dashboard - a headline
/// number, a label, and a short note (e.g. "Pipelines / All active").
/// Small immutable value; the full composed shape is
/// <see cref="HomeSnapshot"/>.
/// </summary>
public sealed record HomeCard(string Label, string Value, string Note);
