using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Bridge clearances (FHWA NBI), by viewport.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface ILowBridgeLayer : IRoadLayer<LowBridge>
{
}

/// <summary>Hazmat route designations (FMCSA), by viewport.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IHazmatRouteLayer : IRoadLayer<HazmatRoute>
{
}

/// <summary>The national truck network, by viewport.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface ITruckNetworkLayer : IRoadLayer<TruckNetworkSegment>
{
}

/// <summary>Highway-rail grade crossings, by viewport.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IRailCrossingLayer : IRoadLayer<RailCrossing>
{
}

/// <summary>Truck parking, by viewport.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface ITruckParkingLayer : IRoadLayer<TruckParking>
{
}

/// <summary>Weigh and enforcement stations, by viewport.</summary>
[Relayed(DrayageRelay.Module, typeof(DrayageRelayJson))]
public interface IWeighStationLayer : IRoadLayer<WeighStation>
{
}

/// <summary>One attribute row of a road feature's overlay panel.</summary>
/// <param name="Label">The row's caption.</param>
/// <param name="Value">The value, as supplied.</param>
/// <param name="Mono">An identifier, set apart from the readings (drawn dim, in monospace).</param>
public sealed record RoadFeatureField(string Label, string Value, bool Mono);
