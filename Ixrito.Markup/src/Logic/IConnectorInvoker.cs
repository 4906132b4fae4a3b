using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Markup.Logic;

/// <summary>Invoca un conector: la misma orden (conector, metodo, ruta) para cualquier llamada.</summary>
public interface IConnectorInvoker
{
    /// <summary>
    /// Every call goes through this one signature; connector, method and path pick the operation,
    /// and body may be null when none is sent.
    /// </summary>
    Task<ConnectorResponse> InvokeAsync(string connector, string method, string path,
        IReadOnlyDictionary<string, string> query, object? body,
        CancellationToken cancellationToken = default);
}
