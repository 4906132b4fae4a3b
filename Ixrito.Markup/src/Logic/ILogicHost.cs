using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Markup.Logic;

/// <summary>Servicios del host que la logica del markup invoca.</summary>
public interface ILogicHost
{
    /// <summary>Mensaje al usuario desde un script u orden.</summary>
    void ShowMessage(string text, MessageLevel level);

    /// <summary>Navega a un objetivo del shell.</summary>
    void Navigate(string target);

    /// <summary>Consulta declarativa de una entidad.</summary>
    Task<IReadOnlyList<IReadOnlyDictionary<string, object>>> RunQueryAsync(
        string entity, CancellationToken cancellationToken = default);
}

/// <summary>Nivel de mensaje del <see cref="ILogicHost"/>.</summary>
public enum MessageLevel
{
    /// <summary>
    /// Values are explicit, so a level stored or sent as a number keeps its meaning; reordering
    /// members would not change it.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2
}
