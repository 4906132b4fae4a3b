namespace Ixrito.Drayage.Application;

/// <summary>Implemented by anything that appears on the container ledger.</summary>
public interface IPostingLedger { string Name { get; } }
