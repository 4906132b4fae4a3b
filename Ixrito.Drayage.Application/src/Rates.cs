using Ixrito.Application;

namespace Ixrito.Drayage.Application;

/// <summary>One side of a rate lane — a place, or a city within a state.</summary>
public sealed record RateEndpoint(RateEndpointType Type, string Ref, string State = "")
{
    /// <summary>Whether the lane names its endpoint — a city carries the state it belongs to.</summary>
    public bool Complete =>
        Ref.Trim().Length > 0
        && (Type != RateEndpointType.City || State.Trim().Length > 0);

    /// <summary>The endpoint as one store key.</summary>
    public string Key => Type == RateEndpointType.City
        ? $"{Type}:{State.Trim().ToUpperInvariant()}:{Ref.Trim().ToUpperInvariant()}"
        : $"{Type}:{Ref.Trim().ToUpperInvariant()}";
}

/// <summary>One piece of a return's terms.</summary>
public sealed record RateReturn(RateReturnType Type, string Ref = "");

/// <summary>One rung of a scaled rate — an amount for an equipment size.</summary>
public sealed record ScalePrice(string Equipment, decimal Amount);

/// <summary>What a rate costs.</summary>
public sealed record RatePrice(
    PriceBasis Basis,
    decimal? Flat = null,
    IReadOnlyList<ScalePrice>? Scale = null,
    decimal? PerMile = null,
    decimal? Minimum = null)
{
    /// <summary>
    /// Never null. A price with no Scale gives an empty list, so callers can walk the rungs without
    /// a null check. A scaled price whose Scale was left out therefore shows no rungs here instead
    /// of failing.
    /// </summary>
    public IReadOnlyList<ScalePrice> ScaleList => Scale ?? Array.Empty<ScalePrice>();
}

/// <summary>
/// One charge on one tariff between two endpoints — a row of what a dispatch is priced
/// from.
/// </summary>
public sealed record Rate(
    string Id,
    string TariffId,
    string ChargeCode,
    RateEndpoint Origin,
    RateEndpoint Destination,
    RatePrice Price,
    DateOnly? From = null,
    DateOnly? To = null,
    RateReturn? Return = null,
    DateTimeOffset? ChangedAt = null);
