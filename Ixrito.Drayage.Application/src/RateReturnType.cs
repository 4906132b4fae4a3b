namespace Ixrito.Drayage.Application;

/// <summary>What a load returns empty to ("Return to" blank in CSV).</summary>
public enum RateReturnType { SameAsOrigin, Terminal, Port, None }
