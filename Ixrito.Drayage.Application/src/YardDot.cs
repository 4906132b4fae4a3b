namespace Ixrito.Drayage.Application;

/// <summary>Pass / Fail / Muted in the app; <see cref="Warn"/> stands in where the app
/// left the range open.</summary>
public enum YardDot { Pass, Warn, Fail, Muted }
