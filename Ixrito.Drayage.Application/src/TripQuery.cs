using System.Collections.Generic;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Holds the choices shown in a trip dialog's option lists.
/// </summary>
public sealed record TripChoices(
    IReadOnlyList<TripChoice> Terminals,
    IReadOnlyList<TripChoice> Ports,
    IReadOnlyList<TripChoice> Sites,
    IReadOnlyList<TripChoice> Yards,
    IReadOnlyList<TripChoice> Drivers);

/// <summary>A saved trip together with the reason it was refused, if any.</summary>
public sealed record TripSaved(Trip Trip, string? Refusal);
