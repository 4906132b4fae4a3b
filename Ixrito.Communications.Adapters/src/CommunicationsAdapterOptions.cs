namespace Ixrito.Communications.Adapters;

/// <summary>
/// Configures the operator notification channel.
/// </summary>
/// <param name="OperationsAddress">The address that receives operational notices.</param>
public sealed record CommunicationsAdapterOptions(
    string OperationsAddress);
