namespace Ixrito.Drayage.Application;

/// <summary>The source file's own spelling, minus its separators.</summary>
public enum TruckNetworkDesignation { NationalNetwork, StateReported }
