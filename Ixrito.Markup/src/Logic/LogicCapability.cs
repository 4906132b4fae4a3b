/*
 * Decides, before anything runs, whether a form's declared logic fits the interpreter, and returns
 * the first reason when it doesn't. Inspect checks every event first: no custom handler, a bound
 * action, and an action that exists under a case-insensitive name. It then checks every action
 * through the helper for its kind. Checking stops at the first failure, so at most one reason is
 * reported.
 */
namespace Ixrito.Markup.Logic;

/// <summary>
/// Static support check: does this form's declared logic fall entirely
/// within the interpreter's grammar? Anything outside it (custom C#
/// handlers or actions) makes the form declarative-only.
/// </summary>
public static class LogicCapability
{
    /// <summary>
    /// Only a control-less Load or Refresh counts, and the event-name comparison is case-sensitive.
    /// </summary>
    private static bool IsLifecycle(Ixrito.Markup.FormEvent e)
        => string.IsNullOrEmpty(e.Control) && (e.Event == "Load" || e.Event == "Refresh");

    public static LogicSupport Inspect(FormLogic? logic)
    {
        // A form with no logic block has nothing to reject.
        if (logic is null) return LogicSupport.Yes;
        // Names are keyed case-insensitively, like the interpreter's table, and a later duplicate
        // overwrites an earlier one.
        var actions = new Dictionary<string, FormAction>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in logic.Actions) actions[a.Name] = a;
        foreach (var e in logic.Events)
        {
            // A custom handler is rejected before the action check, even when an action is also
            // bound.
            if (!string.IsNullOrEmpty(e.Handler))
                return LogicSupport.No($"event '{Describe(e)}' runs custom C# — run it on the desktop.");
            if (string.IsNullOrEmpty(e.Action))
                return LogicSupport.No($"event '{Describe(e)}' has no action bound.");
            // Whether the control exposes the event isn't checkable here
            // without the form — the interpreter simply skips such a wire
            // (see FormLogicInterpreter.Attach). Only the action reference
            // is checked here.
            if (!actions.ContainsKey(e.Action!))
                return LogicSupport.No($"event '{Describe(e)}' targets unknown action '{e.Action}'.");
        }
        // Every declared action is checked, including ones that no event references.
        foreach (var a in logic.Actions)
        {
            // Kind matching ignores case, so setValue and SETVALUE both go to SetValue; any
            // unrecognised kind is treated as custom code.
            var r = a.Kind.ToLowerInvariant() switch
            {
                "connector" => Connector(a),
                "setvalue" or "setproperty" => SetValue(a),
                // No target — always runnable: the primitive never throws,
                // and a host without a UI surface no-ops.
                "showmessage" => LogicSupport.Yes,
                "navigate" => string.IsNullOrWhiteSpace(Arg(a, "to"))
                    ? LogicSupport.No($"action '{a.Name}' navigate is missing 'to'.")
                    : LogicSupport.Yes,
                "runquery" => RunQuery(a),
                _ => LogicSupport.No($"action '{a.Name}' is custom C# — run it on the desktop."),
            };
            // Returns the first failing action's reason and skips the remaining actions.
            if (!r.Runnable) return r;
        }
        return LogicSupport.Yes;
    }

    /// <summary>
    /// Yields "Load" for a lifecycle event, and "btnSave.Click" for a control event on btnSave.
    /// </summary>
    private static string Describe(Ixrito.Markup.FormEvent e)
        => IsLifecycle(e) ? e.Event : e.Control + "." + e.Event;

    private static string Arg(FormAction a, string key)
        => a.Args.GetValueOrDefault(key) ?? "";

    private static LogicSupport Connector(FormAction a)
    {
        if (string.IsNullOrWhiteSpace(a.Connector) || string.IsNullOrWhiteSpace(a.Endpoint))
            return LogicSupport.No($"action '{a.Name}' is missing its connector or endpoint.");
        // The endpoint must hold a method and a path separated by a space: "GET /users/{id}" gives
        // two parts, while "GET" alone gives one and fails.
        var parts = a.Endpoint!.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2) return LogicSupport.No($"action '{a.Name}' has a malformed endpoint '{a.Endpoint}'.");
        // Only input value expressions are checked, not input names.
        foreach (var src in a.Inputs.Values)
            if (!LogicExpression.IsValueExpression(src))
                return LogicSupport.No($"action '{a.Name}' input '{src}' is not a supported expression.");
        // Outputs are checked by target only, so a jsonPath or $error source is never validated
        // here.
        foreach (var target in a.Outputs.Keys)
            if (!LogicExpression.IsTargetExpression(target))
                return LogicSupport.No($"action '{a.Name}' output target '{target}' is not a control property.");
        return LogicSupport.Yes;
    }

    /// <summary>
    /// A missing arg reads as empty, and an empty string fails both the target check and the value
    /// check.
    /// </summary>
    private static LogicSupport SetValue(FormAction a)
    {
        if (!LogicExpression.IsTargetExpression(Arg(a, "target")))
            return LogicSupport.No($"action '{a.Name}' setValue target '{Arg(a, "target")}' is not a control property.");
        if (!LogicExpression.IsValueExpression(Arg(a, "value")))
            return LogicSupport.No($"action '{a.Name}' setValue '{Arg(a, "value")}' is not a supported expression.");
        return LogicSupport.Yes;
    }

    /// <summary>
    /// Only the presence of the entity name is checked, not whether that entity exists.
    /// </summary>
    private static LogicSupport RunQuery(FormAction a)
    {
        if (string.IsNullOrWhiteSpace(Arg(a, "entity")))
            return LogicSupport.No($"action '{a.Name}' runQuery is missing 'entity'.");
        if (!LogicExpression.IsTargetExpression(Arg(a, "into")))
            return LogicSupport.No($"action '{a.Name}' runQuery target '{Arg(a, "into")}' is not a control property.");
        return LogicSupport.Yes;
    }
}
