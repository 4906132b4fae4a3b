using System;
using System.Collections.Generic;

namespace Ixrito.Markup;

/// <summary>
/// D-33.1-UI: «conector logico a entidad/formulario o a webview»
/// (<c>entity:&lt;Entidad&gt;:Form</c> / <c>url:&lt;url&gt;</c>). El provider lo implementa
/// el host.
/// </summary>
public interface IMountProvider
{
    /// <summary>Monta el target <c>entity:..:Form</c> o <c>url:..</c> y devuelve su control.
    /// <paramref name="raise"/>: los comandos del target llegan al markup.</summary>
    UiElement Mount(string mount, IReadOnlyDictionary<string, string> inputs,
        Action<string> raise);
}
