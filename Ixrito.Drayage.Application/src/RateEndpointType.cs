namespace Ixrito.Drayage.Application;

/// <summary>What a lane endpoint points at.</summary>
public enum RateEndpointType { Port, Terminal, Zone, City, Site }
