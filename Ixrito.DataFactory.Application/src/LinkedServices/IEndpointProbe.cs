namespace Ixrito.DataFactory.Application.LinkedServices;

/// <summary>
/// The portal's one outward connection: a read-only TCP check of an authored store. It opens
/// nothing, runs nothing, and sends nothing but the handshake.
/// </summary>
public interface IEndpointProbe
{
    /// <summary>
    /// The kind and endpoint are passed as strings, so the probe interprets them itself.
    /// </summary>
    Task<ProbeResult> ProbeAsync(string kind, string endpoint, CancellationToken ct = default);
}
