namespace Ixrito.Drayage.Application;

/// <summary>`functional_class` from the source file.</summary>
public enum WeighStationKind { WeighInMotion, Enforcement }
