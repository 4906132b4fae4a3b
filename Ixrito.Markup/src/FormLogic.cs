using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// The logic half of a form document: which connectors it uses, its control-event
/// bindings, and its named actions. Serialized as the form's <c>logic</c> section.
/// </summary>
public sealed class FormLogic
{
    /// <summary>
    /// Serialised as the form's "logic" section; empty lists are written rather than left out.
    /// </summary>
    [Description("Connector names this form uses (their typed clients are available to actions).")]
    public List<string> Connectors { get; set; } = [];

    [Description("Control-event bindings: an event on a named control runs a handler or an action.")]
    public List<FormEvent> Events { get; set; } = [];

    [Description("Named form actions — connector calls or custom C# — with pre/post hooks.")]
    public List<FormAction> Actions { get; set; } = [];
}

/// <summary>A control-event binding: when <see cref="Control"/> raises <see cref="Event"/>,
/// run a custom <see cref="Handler"/> or an <see cref="Action"/>.</summary>
public sealed class FormEvent
{
    /// <summary>
    /// This must match a name in the form's name table. The lookup there ignores case.
    /// </summary>
    [Description("The named control that raises the event.")]
    public string Control { get; set; } = "";

    [Description("The control's event name (e.g. Clicked, TextChanged).")]
    public string Event { get; set; } = "";

    /// <summary>A custom handler method name (a partial void you implement); null when <see cref="Action"/> is set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Description("A custom handler method name (a partial void you implement); null when Action is set.")]
    public string? Handler { get; set; }

    /// <summary>An action name to run; null when <see cref="Handler"/> is set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Description("An action name to run; null when Handler is set.")]
    public string? Action { get; set; }
}

/// <summary>A named form action: a connector call (<see cref="Kind"/> "connector")
/// or custom C# (<c>Kind = "custom"</c>), with input/output mappings.</summary>
public sealed class FormAction
{
    /// <summary>
    /// Must form a valid C# method name that is unique among the actions, because code generation
    /// turns it into a method.
    /// </summary>
    [Description("The action name — becomes a C# method.")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to "custom", so an action with no "kind" is treated as a handwritten method.
    /// </summary>
    [Description("\"connector\" (calls a connector endpoint) or \"custom\" (a partial void you implement).")]
    public string Kind { get; set; } = "custom";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Description("The connector name (connector kind).")]
    public string? Connector { get; set; }

    /// <summary>Stable id of the connector (connector kind). Authoritative when set —
    /// <see cref="Connector"/> is kept beside it as a readable hint, and is what
    /// resolves for files written before ids existed.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Description("Stable id of the connector (connector kind). Authoritative when set — Connector is kept beside it as a readable hint, and is what resolves for files written before ids existed.")]
    public string? ConnectorId { get; set; }

    /// <summary>
    /// Written as the HTTP method, a space, then the path, e.g. "GET /pets/{id}".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Description("The endpoint key \"METHOD path\" (connector kind).")]
    public string? Endpoint { get; set; }

    /// <summary>Stable id of the endpoint (connector kind). Authoritative when set —
    /// <see cref="Endpoint"/> is kept beside it as a readable hint.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [Description("Stable id of the endpoint (connector kind). Authoritative when set — Endpoint is kept beside it as a readable hint.")]
    public string? EndpointId { get; set; }

    /// <summary>
    /// Each key is an endpoint parameter, and each value reads a control, written as control name,
    /// a dot, then property.
    /// </summary>
    [Description("Input mapping: parameter name → control expression (e.g. petId → idBox.Text).")]
    public Dictionary<string, string> Inputs { get; set; } = [];

    /// <summary>
    /// Keys point at what to set on the form, and values are JSON paths into the response starting
    /// at "$".
    /// </summary>
    [Description("Output mapping: target expression → response path (e.g. nameLabel.Text → $.name).")]
    public Dictionary<string, string> Outputs { get; set; } = [];

    /// <summary>
    /// Used only by the verb kinds. Which keys matter depends on the verb.
    /// </summary>
    [Description("Arguments for a first-class verb kind (setValue/showMessage/navigate/runQuery), keyed by argument name (e.g. target, value, text, level, to, entity, into).")]
    public Dictionary<string, string> Args { get; set; } = [];
}
