namespace Ixrito.Drayage.Application;

/// <summary>A unit of cargo (container) and one of its equipment (chassis).</summary>
public enum YardUnitKind { Container, Equipment }
