using System.Collections.Generic;
using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>Fabrica de componentes que dibuja los elementos de una seccion.</summary>
public interface IBladeComponentFactory
{
    /// <summary>
    /// Draws tells whether this factory handles a component name, and Create is meant for names it
    /// reports as drawn.
    /// </summary>
    bool Draws(string component);
    UiElement Create(string component, object row, MainViewSection section);
}

/// <summary>Tipo propio que se declara en el markup con su nombre.</summary>
public interface ICustomMarkupType
{
    string MarkupTypeName { get; }
}

/// <summary>Propiedades que el markup asigna y lee por nombre.</summary>
public interface IDynamicMarkupProperties
{
    /// <summary>
    /// Returns false when the name is not taken; values stay as raw JSON so each type reads them
    /// itself.
    /// </summary>
    bool TrySetProperty(string name, JsonElement value);
    IEnumerable<KeyValuePair<string, JsonElement>> GetProperties();
}

/// <summary>Valores del host resueltos por token.</summary>
public interface IHostValues
{
    /// <summary>
    /// May return null, so callers must handle a token that yields no value.
    /// </summary>
    object? Resolve(string token);
}
