namespace Ixrito.Drayage.Application;

/// <summary>A trip end's kind — a terminal, a port, a company site, or a yard.</summary>
public enum TripEndKind { Terminal, Port, Site, Yard }
