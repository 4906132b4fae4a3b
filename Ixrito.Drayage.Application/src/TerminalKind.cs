namespace Ixrito.Drayage.Application;

/// <summary>
/// What kind of terminal the page keeps. Drives which question the page
/// asks — a marine terminal is served by lines, and is the one kind with an
/// area worth outlining.
/// </summary>
public enum TerminalKind { Marine, RailRamp, Depot, Cfs }
