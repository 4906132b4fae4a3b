using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrito.Reveal;

namespace Ixrito.Markup.Logic;

/// <summary>
/// Interpreter for a form's declared <c>Logic (...)</c> block
/// (<see cref="LogicSupport"/> says what this subset runs).
///
/// Wires each control event to its action and dispatches: a <c>connector</c>
/// goes via <see cref="IConnectorInvoker"/> and is merged into the page's
/// live form state (exactly as a control edit is).
/// </summary>
public sealed class FormLogicInterpreter
{
    private readonly FormInstance _form;
    private readonly FormLogic _logic;
    private readonly IConnectorInvoker _connectors;
    private readonly ILogicHost? _host;
    private readonly Action? _onChanged;
    private readonly Dictionary<string, FormAction> _actions =
        new(StringComparer.OrdinalIgnoreCase);
    private string? _refreshAction;
    // Controls natively subscribed via reflection. Each entry is the
    // (EventInfo, subscriber, delegate) triple so Detach can
    // RemoveEventHandler back out.
    private readonly List<(EventInfo Event, object Sender, Delegate Handler)> _subscriptions = [];
    // Compiled-component instances — unsubscribed by C# closure returned
    // from ComponentInstance.Subscribe.
    private readonly List<Action> _instanceSubscriptions = [];

    /// <summary>
    /// Actions are indexed by name case-insensitively; a later action with the same name replaces
    /// an earlier one.
    /// </summary>
    public FormLogicInterpreter(FormInstance form, FormLogic logic,
        IConnectorInvoker connectors, ILogicHost? host = null, Action? onChanged = null)
    {
        _form = form; _logic = logic; _connectors = connectors; _host = host; _onChanged = onChanged;
        foreach (var action in logic.Actions) _actions[action.Name] = action;
    }

    /// <summary>
    /// Output path marking the target that receives a failure message instead of a response field.
    /// </summary>
    private const string ErrorSentinel = "$error";

    /// <summary>
    /// Wire each control event to its action. A declaration without an
    /// action is skipped; nameless <c>Load</c> actions run once at the end
    /// (after the page is bound), and a nameless <c>Refresh</c> action runs
    /// on demand via <see cref="RefreshAsync"/>. An unknown control — or an
    /// event the control doesn't expose — is simply left un-wired.
    /// </summary>
    public void Attach()
    {
        // Nameless Load actions are collected first and run only after every control event has
        // been wired.
        var loads = new List<string>();
        foreach (var declared in _logic.Events)
        {
            if (string.IsNullOrEmpty(declared.Action)) continue;     // nothing to wire
            if (string.IsNullOrEmpty(declared.Control))
            {
                // Event names for lifecycle declarations are compared case-sensitively, so only
                // "Load" and "Refresh" count; with several Refresh declarations the last one wins.
                if (declared.Event == "Load") loads.Add(declared.Action);
                else if (declared.Event == "Refresh") _refreshAction = declared.Action;
                continue;
            }
            WireEvent(declared);
        }
        // Fire-and-forget: Attach returns before the loads finish, and the loads run one after
        // another so each sees the previous one's writes.
        if (loads.Count > 0) _ = RunLoadsSafe(loads);
    }

    private async Task RunLoadsSafe(IReadOnlyList<string> actions)
    {
        foreach (var name in actions)
            await RunActionSafe(name).ConfigureAwait(false);
    }

    /// <summary>
    /// Run the declared <c>Refresh</c> event's action on demand. Always a
    /// refresh, never a Load; a no-op when the form declares none.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
        => _refreshAction is { } name
            ? RunActionAsync(name, cancellationToken)
            : Task.CompletedTask;

    /// <summary>
    /// Unsubscribes every reflected and component subscription and empties both lists, so calling
    /// Detach twice is harmless.
    /// </summary>
    public void Detach()
    {
        foreach (var (eventInfo, sender, handler) in _subscriptions)
            eventInfo.RemoveEventHandler(sender, handler);
        _subscriptions.Clear();
        foreach (var unsubscribe in _instanceSubscriptions)
            unsubscribe();
        _instanceSubscriptions.Clear();
    }

    private void WireEvent(FormEvent e)
    {
        // A control name missing from the form leaves the event unwired without raising an error.
        if (!_form.Named.TryGetValue(e.Control, out var target)) return;
        var actionName = e.Action!;

        // Compiled component instance — use the component's own
        // Subscribe(eventName, handler). The instance has no .NET events to
        // reflect on.
        if (target is ComponentInstance componentInstance)
        {
            // A null unsubscribe result means the component did not accept the event, so there is
            // nothing to keep for Detach.
            var unsubscribe = componentInstance.Subscribe(
                e.Event, () => RunActionSafe(actionName));
            if (unsubscribe != null) _instanceSubscriptions.Add(unsubscribe);
            return;
        }

        // Event lookup ignores case, so "click" in markup matches a Click event.
        var eventInfo = target.GetType().GetEvent(e.Event,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        var delegateType = eventInfo?.EventHandlerType;
        // An event missing on the control, or one with no handler type, is skipped the same way as
        // an unknown control.
        if (eventInfo is null || delegateType is null) return;
        var handler = MakeEventDelegate(delegateType, () => RunActionSafe(actionName));
        eventInfo.AddEventHandler(target, handler);
        // The exact delegate instance is stored because RemoveEventHandler needs that same
        // instance to unsubscribe.
        _subscriptions.Add((eventInfo, target, handler));
    }

    /// <summary>
    /// Event callbacks go through this wrapper, so a failing action is swallowed and nothing is
    /// reported.
    /// </summary>
    private async Task RunActionSafe(string name)
    {
        try { await RunActionAsync(name); }
        catch { /* surface-level: never let an event handler crash the runtime */ }
    }

    public async Task RunActionAsync(string name, CancellationToken cancellationToken = default)
    {
        // An unknown action name does nothing; the kind is matched case-insensitively and
        // unrecognised kinds do nothing too.
        if (!_actions.TryGetValue(name, out var action)) return;
        switch (action.Kind.ToLowerInvariant())
        {
            case "connector": await RunConnectorAsync(action, cancellationToken); break;
            // setValue/setProperty — no backend call; writes the target and
            // notifies the page once.
            case "setvalue" or "setproperty":
                RunSetValue(action);
                _onChanged?.Invoke();
                break;
            // No-target UI directive. Never throws; no _onChanged — a
            // message/navigation isn't a value changed.
            case "showmessage": RunShowMessage(action); break;
            case "navigate":
                // The "to" argument is passed as-is and defaults to an empty string when it is
                // absent.
                if (_host is not null) _host.Navigate(Arg(action, "to"));
                break;
            case "runquery":
                await RunQueryAsync(action, cancellationToken);
                // Runs even when the query returned early without a host, entity or target.
                _onChanged?.Invoke();
                break;
        }
    }

    /// <summary>
    /// A missing or null argument reads as an empty string, never as null.
    /// </summary>
    private static string Arg(FormAction action, string key)
        => action.Args.GetValueOrDefault(key) ?? "";

    /// <summary>
    /// <c>setValue</c>: typed-expression SetProperty. Evaluates the value
    /// expression ONCE, coerces it to the target's .NET type (on assignment),
    /// sets the control, and fires one refresh (by the caller).
    /// </summary>
    private void RunSetValue(FormAction action)
    {
        var targetExpr = Arg(action, "target");
        // An empty target skips the value expression entirely, so it is never evaluated.
        if (targetExpr.Length == 0) return;
        var value = LogicExpression.EvaluateValue(Arg(action, "value"), _form);
        LogicExpression.AssignTarget(targetExpr, value, _form);
    }

    /// <summary>
    /// <c>showMessage</c>: notification. The text is a value expression (a
    /// literal, or something resolving to a string like <c>lbl.Content</c>)
    /// or raw text; non-value text passes through verbatim. A no-op when the
    /// host isn't wired.
    /// </summary>
    private void RunShowMessage(FormAction action)
    {
        var textExpr = Arg(action, "text");
        // Text that is not a value expression, such as "Saved!", is shown verbatim; a quoted
        // literal loses its quotes.
        var text = LogicExpression.IsValueExpression(textExpr)
            ? LogicExpression.EvaluateValue(textExpr, _form)?.ToString() ?? ""
            : textExpr;
        if (_host is null) return;
        // Levels are matched case-insensitively; anything unrecognised, including empty, becomes
        // Info.
        var level = Arg(action, "level").ToLowerInvariant() switch
        {
            "error" => MessageLevel.Error,
            "warning" or "warn" => MessageLevel.Warning,
            _ => MessageLevel.Info,
        };
        _host.ShowMessage(text, level);
    }

    /// <summary>
    /// <c>runQuery</c>: runs the declared entity query through the host,
    /// pipes the returned rows into the control property as a list, and
    /// renders (by the caller). A no-op when no host, entity or target is
    /// given.
    /// </summary>
    private async Task RunQueryAsync(FormAction action, CancellationToken cancellationToken)
    {
        var entity = Arg(action, "entity");
        var into = Arg(action, "into");
        // When any of the three is missing, the target's current rows are left untouched.
        if (_host is null || entity.Length == 0 || into.Length == 0) return;
        var items = await _host.RunQueryAsync(entity, cancellationToken);
        LogicExpression.AssignItems(into, items, _form);
    }

    private async Task RunConnectorAsync(FormAction action, CancellationToken cancellationToken = default)
    {
        var endpoint = action.Endpoint ?? "";
        // The endpoint is "METHOD path"; for example "GET /users/{id}" splits into "GET" and
        // "/users/{id}". A value with no space is dropped silently.
        var parts = endpoint.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return;                       // malformed — parity flags it
        var method = parts[0];
        var path = parts[1];

        // Route each input: a matching `{name}` path placeholder is
        // substituted, a `body.` prefix goes into the body, anything else
        // into the query.
        Dictionary<string, string>? query = null;
        Dictionary<string, object?>? body = null;
        // Inputs are evaluated here, outside the try, so an evaluation exception reaches the
        // caller and the error output is not written.
        foreach (var (name, valueExpr) in action.Inputs)
        {
            var value = LogicExpression.EvaluateValue(valueExpr, _form);
            // Placeholder matching is case-sensitive; with id=5, "/users/{id}" becomes "/users/5",
            // and a null value substitutes an empty string.
            if (path.Contains("{" + name + "}", StringComparison.Ordinal))
            {
                path = path.Replace("{" + name + "}",
                    Uri.EscapeDataString(value?.ToString() ?? ""));
            }
            else if (name.StartsWith("body.", StringComparison.OrdinalIgnoreCase))
            {
                (body ??= new())[name["body.".Length..]] = value;
            }
            else (query ??= new())[name] = value?.ToString() ?? "";
        }

        try
        {
            // Query and body stay null when no input is routed to them.
            var response = await _connectors.InvokeAsync(
                action.Connector!, method, path, query, body, cancellationToken);
            // A failure with no message is reported as, for example, "HTTP 404".
            if (response.Ok) ApplyOutputs(action, response.Body);
            else ApplyError(action, response.Error ?? $"HTTP {response.Status}");
        }
        catch (Exception ex)
        {
            ApplyError(action, ex.Message);
        }
        // The page is notified once after either outcome.
        _onChanged?.Invoke();
    }

    /// <summary>
    /// Route each <c>&lt;target&gt; = jsonPath($.&lt;path&gt;)</c> output
    /// into the form. The error output is skipped here — it is written by
    /// <see cref="ApplyError"/> only.
    /// </summary>
    private void ApplyOutputs(FormAction action, string? responseBody)
    {
        // An empty or invalid body still assigns null to every non-error output, clearing those
        // targets.
        using var body = string.IsNullOrWhiteSpace(responseBody) ? null : SafeParse(responseBody);
        foreach (var (targetExpr, pathExpr) in action.Outputs)
        {
            if (string.Equals(pathExpr, ErrorSentinel, StringComparison.OrdinalIgnoreCase))
            {
                continue;                                    // ApplyError's job
            }
            // An exception from an assignment here is caught by the caller and then sent to the
            // error output.
            var value = body is null ? null : ReadPath(body.RootElement, pathExpr);
            LogicExpression.AssignTarget(targetExpr, value, _form);
        }
    }

    /// <summary>
    /// Route the declared error output (when present) to its target: an
    /// error surface writes the failure reason.
    /// </summary>
    private void ApplyError(FormAction action, string message)
    {
        foreach (var (targetExpr, pathExpr) in action.Outputs)
        {
            if (!string.Equals(pathExpr, ErrorSentinel, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            LogicExpression.AssignTarget(targetExpr, message, _form);
        }
    }

    /// <summary>
    /// Defensive parse: a response that isn't valid JSON is treated as
    /// "no body" instead of throwing, so every jsonPath output receives null.
    /// </summary>
    private static JsonDocument? SafeParse(string json)
    {
        // Only malformed JSON is absorbed here; other exceptions still propagate.
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Walk a dot-path (<c>$.data.id</c>, <c>$.data.first_name</c> — no
    /// numeric indexing in the grammar) into the response JSON. Leaf
    /// elements map to string/number/bool; missing path returns null.
    /// </summary>
    private static object? ReadPath(JsonElement root, string path)
    {
        path = path.Trim();
        // "$.data.id", "$data.id" and "data.id" all walk the same path, and a bare "$" returns the
        // root.
        if (path.StartsWith("$.", StringComparison.Ordinal)) path = path[2..];
        else if (path.StartsWith("$", StringComparison.Ordinal)) path = path[1..];
        var node = root;
        foreach (var segment in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            // Property names are matched case-sensitively, and stepping into a non-object gives
            // null.
            if (node.ValueKind != JsonValueKind.Object
                || !node.TryGetProperty(segment, out var next)) return null;
            node = next;
        }
        return node.ValueKind switch
        {
            JsonValueKind.String => node.GetString(),
            JsonValueKind.Number => node.TryGetInt64(out var l) ? (object)l : node.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => node.GetRawText(),
        };
    }

    /// <summary>
    /// Build a subscriber that runs the callback, shaped to the event's
    /// actual delegate type. A plain <see cref="Action"/> event gets the
    /// callback itself; any other delegate type gets a compiled lambda that
    /// ignores its arguments and invokes the callback.
    /// </summary>
    private static Delegate MakeEventDelegate(Type handlerType, Action callback)
    {
        if (handlerType == typeof(Action)) return callback;
        // The lambda takes one parameter per delegate argument so that Compile produces a delegate
        // of exactly handlerType.
        var parameters = handlerType.GetMethod("Invoke")!
            .GetParameters()
            .Select(p => System.Linq.Expressions.Expression.Parameter(p.ParameterType))
            .ToArray();
        var invoke = System.Linq.Expressions.Expression.Invoke(
            System.Linq.Expressions.Expression.Constant(callback));
        return System.Linq.Expressions.Expression.Lambda(
            handlerType, invoke, parameters).Compile();
    }
}
