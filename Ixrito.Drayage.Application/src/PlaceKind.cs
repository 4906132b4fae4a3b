namespace Ixrito.Drayage.Application;

/// <summary>Where a place sits between the water and the interior.</summary>
public enum PlaceKind { Seaport, InlandCity, RailTerminal, InlandDepot, Unknown }
