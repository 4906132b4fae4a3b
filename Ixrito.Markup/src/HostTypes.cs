/*
 * Immutable records describe host commands and a current status with optional labelled transitions
 * to other states.
 */
using System.Collections.Generic;

namespace Ixrito.Markup;

public sealed record HostCommand(string Name, string Label, string? Glyph = null, bool Enabled = true);

public sealed record HostTransition(string To, string Label);

/// <summary>
/// Label and Transitions default to null, not empty, when omitted.
/// </summary>
public sealed record HostStatus(string Current, string? Label = null, IReadOnlyList<HostTransition>? Transitions = null);
