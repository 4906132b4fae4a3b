namespace Ixrito.Drayage.Application;

/// <summary>What the Locode browse page narrows the library by.</summary>
public enum LocodeKind { All, Seaports, RailTerminals, InlandDepots }
