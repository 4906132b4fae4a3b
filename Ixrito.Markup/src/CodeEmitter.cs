using System.Reflection;
using System.Text;
using Ixrito.Markup.Logic;

namespace Ixrito.Markup;

/// <summary>
/// Generates the code that is compiled into an app: one partial class per
/// form file, with a typed property for every named element, a <c>Form</c>
/// property for everything else, and logic wiring in the constructor.
/// </summary>
public static class CodeEmitter
{
    /// <summary>The result of emitting one form file.</summary>
    /// <param name="ClassName">The generated class name (file name without extension, Pascal-cased).</param>
    /// <param name="Code">The generated C# source.</param>
    /// <param name="Warnings">
    /// Non-fatal issues (unresolvable names, unknown control types).
    /// </param>
    public sealed record Result(string ClassName, string Code, IReadOnlyList<string> Warnings);

    /// <summary>Emits code for one form file; the class name derives from the file name.</summary>
    /// <param name="formPath">The form file (.form.json).</param>
    /// <param name="ns">The namespace to generate (the project's root namespace).</param>
    /// <param name="projectRoot">The project directory — used to compute the relative form path.</param>
    /// <param name="componentNames">The project's named components — element types naming one are typed as its generated class.</param>
    /// <param name="connectors">The connectors available to <c>kind: connector</c> actions.</param>
    public static Result EmitFile(
        string formPath,
        string ns,
        string projectRoot,
        IReadOnlySet<string>? componentNames = null,
        IReadOnlyDictionary<string, ConnectorRef>? connectors = null)
    {
        FormDocument document = FormJson.Deserialize(File.ReadAllText(formPath));
        string relativePath = Path.GetRelativePath(projectRoot, formPath)
            .Replace('\\', '/');
        if (IsComponentFile(formPath))
        {
            return EmitComponent(document, ComponentClassNameFor(formPath), ns,
                relativePath, componentNames);
        }

        return Emit(document, ClassNameFor(formPath), ns, relativePath, componentNames, connectors);
    }

    /// <summary>True when the path is a component document (<c>.component.json</c>).</summary>
    public static bool IsComponentFile(string path) => ComponentNames.IsComponentFile(path);

    /// <summary>The generated class name for a form file (file name minus the form extension).</summary>
    public static string ClassNameFor(string formPath)
    {
        string name = Path.GetFileName(formPath);
        foreach (string ext in new[] { ".form.json", ".json" })
        {
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                name = name[..^ext.Length];
                break;
            }
        }
        return Identifiers.Pascal(name) + "Form";
    }

    /// <summary>The generated class name for a component document (filename minus <c>.component.json</c>).</summary>
    public static string ComponentClassNameFor(string path) => ComponentNames.For(path);

    private static Result Emit(
        FormDocument document,
        string className,
        string ns,
        string relativePath,
        IReadOnlySet<string>? componentNames = null,
        IReadOnlyDictionary<string, ConnectorRef>? connectors = null)
    {
        var warnings = new List<string>();

        // Collect named elements (the tree's node names — control names).
        var members = new List<(string member, string elementName, string typeName, Type? clr)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Collect(MarkupNode node)
        {
            if (!string.IsNullOrEmpty(node.Name))
            {
                string member = Identifiers.Pascal(node.Name);
                if (member.Length == 0 || !char.IsLetter(member[0]))
                {
                    warnings.Add($"element name '{node.Name}' is not usable as a C# identifier — skipped");
                }
                else if (!seen.Add(member))
                {
                    warnings.Add($"element name '{node.Name}' maps to duplicate member '{member}' — skipped");
                }
                else
                {
                    Type? clr = ControlRegistry.Default.Resolve(node.Type);
                    string typeName = clr?.FullName ?? null!;
                    if (typeName is null && (componentNames?.Contains(node.Type) ?? false))
                    {
                        // A project component — typed as its generated class.
                        typeName = ns + "." + node.Type;
                        clr = typeof(ComponentInstance);
                    }
                    if (typeName is null)
                    {
                        warnings.Add($"unknown control type '{node.Type}' for '{node.Name}' — typed as UiElement");
                        typeName = "Ixrito.UiElement";
                    }
                    members.Add((member, node.Name, typeName, clr));
                }
            }
            foreach (MarkupNode child in node.Children)
            {
                Collect(child);
            }
        }

        Collect(document.Root);

        // Emit logic wiring.
        var wiring = new List<string>();
        var methods = new List<string>();
        var ctorTail = new List<string>();
        if (document.Logic is { } logic)
        {
            EmitLogic(logic, members, wiring, methods, ctorTail, warnings, ns, connectors);
        }

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated>");
        sb.AppendLine($"//   Generated by Ixrito.Markup.Gen from {relativePath} — do not edit.");
        sb.AppendLine("//   Put your logic in a partial class implementing OnLoaded().");
        sb.AppendLine("// </auto-generated>");
        sb.AppendLine("#nullable enable");
        sb.AppendLine($"namespace {ns};");
        sb.AppendLine();
        sb.AppendLine($"public sealed partial class {className}");
        sb.AppendLine("{");
        sb.AppendLine("    /// <summary>The loaded form (named-element lookup, root).</summary>");
        sb.AppendLine("    public global::Ixrito.Markup.FormInstance Form { get; }");
        sb.AppendLine();
        sb.AppendLine("    /// <summary>The form's root element — add it to a scene or container.</summary>");
        sb.AppendLine("    public global::Ixrito.UiElement Root => Form.Root;");
        foreach ((string member, _, string typeName, _) in members)
        {
            sb.AppendLine();
            sb.AppendLine($"    public global::{typeName} {member} {{ get; }}");
        }
        sb.AppendLine();
        sb.AppendLine($"    /// <summary>Loads {relativePath} from the application directory.</summary>");
        sb.AppendLine($"    public {className}() : this(LoadDefault())");
        sb.AppendLine("    {");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    /// <summary>Binds against an already-loaded form (tests, custom loading).</summary>");
        sb.AppendLine($"    public {className}(global::Ixrito.Markup.FormInstance form)");
        sb.AppendLine("    {");
        sb.AppendLine("        Form = form;");
        foreach ((string member, string elementName, string typeName, _) in members)
        {
            sb.AppendLine($"        {member} = form.Find<global::{typeName}>({Identifiers.StringLiteral(elementName)});");
        }
        foreach (string line in wiring)
        {
            sb.AppendLine(line);
        }
        sb.AppendLine("        OnLoaded();");
        foreach (string line in ctorTail)
        {
            sb.AppendLine(line);
        }
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    private static global::Ixrito.Markup.FormInstance LoadDefault() =>");
        sb.AppendLine("        new global::Ixrito.Markup.FormLoader().LoadJson(global::System.IO.File.ReadAllText(");
        sb.AppendLine($"            global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, {Identifiers.StringLiteral(relativePath)})));");
        foreach (string line in methods)
        {
            sb.AppendLine(line);
        }
        sb.AppendLine();
        sb.AppendLine("    /// <summary>Implement in your partial class — runs after all members are bound.</summary>");
        sb.AppendLine("    partial void OnLoaded();");
        sb.AppendLine("}");

        return new Result(className, sb.ToString(), warnings);
    }

    /// <summary>
    /// A named connector available to connector actions: the parsed
    /// document plus the class name of its generated client
    /// (compiled alongside the form's partial class).
    /// </summary>
    /// <param name="Doc">The parsed connector.</param>
    /// <param name="ClientClassName">The generated client class name.</param>
    public sealed record ConnectorRef(ConnectorDocument Doc, string ClientClassName);

    private static void EmitLogic(
        FormLogic logic,
        List<(string member, string elementName, string typeName, Type? clr)> members,
        List<string> wiring,
        List<string> methods,
        List<string> ctorTail,
        List<string> warnings,
        string ns,
        IReadOnlyDictionary<string, ConnectorRef>? connectors)
    {
        (string member, Type clr)? Member(string name) =>
            members.FirstOrDefault(x => string.Equals(x.elementName, name, StringComparison.OrdinalIgnoreCase)) is var m && m.clr is not null
                ? (m.member, m.clr)
                : null;

        // An expression rooted at an element name is rewritten to the element's member.
        string ResolveExpr(string expr)
        {
            expr = expr.Trim();
            int dot = expr.IndexOf('.');
            string head = dot < 0 ? expr : expr[..dot];
            return Member(head) is { } found
                ? found.member + (dot < 0 ? "" : expr[dot..])
                : expr;
        }

        // The action or handler bound to a Form-level event, when it is a valid identifier.
        string? EventAction(string eventName)
        {
            FormEvent? evt = logic.Events.FirstOrDefault(x =>
                string.IsNullOrEmpty(x.Control) && string.Equals(x.Event, eventName, StringComparison.OrdinalIgnoreCase));
            string? target = evt is null ? null : !string.IsNullOrWhiteSpace(evt.Action) ? evt.Action : evt.Handler;
            return string.IsNullOrWhiteSpace(target) || !IsIdentifier(target) ? null : target;
        }

        // Actions bound to a resolvable connector endpoint are async; their
        // call sites discard the task with `_ =` so the form never blocks.
        var asyncActions = new HashSet<string>(
            logic.Actions
                .Where(a => a.Kind == "connector" && IsIdentifier(a.Name) && connectors is not null
                    && ConnectorBinding.ResolveConnector(connectors, a) is { } c
                    && ConnectorBinding.ResolveEndpoint(c.Doc, a) is not null)
                .Select(a => a.Name),
            StringComparer.Ordinal);

        // Event bindings on elements → subscriptions.
        foreach (FormEvent e in logic.Events)
        {
            if (string.IsNullOrEmpty(e.Control))
            {
                continue; // Form-level — handled below
            }

            (string member, Type clr)? found = Member(e.Control);
            if (found is not { } f)
            {
                warnings.Add($"event bound to unknown control '{e.Control}' — skipped");
                continue;
            }

            // A component's declared events are subscribed by name.
            if (f.clr == typeof(ComponentInstance))
            {
                string target = !string.IsNullOrWhiteSpace(e.Action) ? e.Action! : e.Handler;
                if (string.IsNullOrWhiteSpace(target) || !IsIdentifier(target))
                {
                    warnings.Add($"event {e.Control}.{e.Event} has no valid handler or action — skipped");
                }
                else
                {
                    string subscribeCall = asyncActions.Contains(target) ? "_ = " + target + "()" : target + "()";
                    wiring.Add($"        {f.member}.Subscribe(\"{e.Event}\", () => {subscribeCall});");
                }

                continue;
            }

            EventInfo? ev = f.clr.GetEvents().FirstOrDefault(
                x => string.Equals(x.Name, e.Event, StringComparison.OrdinalIgnoreCase));
            if (ev is null)
            {
                warnings.Add($"control '{e.Control}' has no event '{e.Event}' — skipped");
                continue;
            }

            string action = !string.IsNullOrWhiteSpace(e.Action) ? e.Action! : e.Handler;
            if (string.IsNullOrWhiteSpace(action) || !IsIdentifier(action))
            {
                warnings.Add($"event {e.Control}.{e.Event} has no valid handler or action — skipped");
                continue;
            }

            int paramCount = ev.EventHandlerType!.GetMethod("Invoke")!.GetParameters().Length;
            string lambda = paramCount switch
            {
                0 => "()",
                1 => "__a0",
                _ => "(" + string.Join(", ", Enumerable.Range(0, paramCount).Select(i => $"__a{i}")) + ")",
            };
            string call = asyncActions.Contains(action) ? "_ = " + action + "()" : action + "()";
            wiring.Add($"        {f.member}.{ev.Name} += {lambda} => {call};");
        }

        var actionNames = new HashSet<string>(logic.Actions.Select(a => a.Name), StringComparer.Ordinal);

        // Handler declarations for events bound to a `handler:` that is not an action.
        foreach (string h in logic.Events
            .Where(e => !string.IsNullOrWhiteSpace(e.Handler) && IsIdentifier(e.Handler) && !actionNames.Contains(e.Handler))
            .Select(e => e.Handler).Distinct(StringComparer.Ordinal))
        {
            methods.Add("");
            methods.Add("    /// <summary>Event handler — implement in your partial class.</summary>");
            methods.Add($"    partial void {h}();");
        }

        // A Form-level Load event runs its action once the form is constructed.
        foreach (FormEvent e in logic.Events.Where(e => string.IsNullOrEmpty(e.Control) && string.Equals(e.Event, "Load", StringComparison.OrdinalIgnoreCase)))
        {
            string action = !string.IsNullOrWhiteSpace(e.Action) ? e.Action! : e.Handler;
            if (!string.IsNullOrWhiteSpace(action) && IsIdentifier(action))
            {
                ctorTail.Add(asyncActions.Contains(action) ? $"        _ = {action}();" : $"        {action}();");
            }
        }

        string? refreshTarget = EventAction("Refresh");
        if (refreshTarget is not null)
        {
            methods.Add("");
            methods.Add("    /// <summary>Refreshes the form — runs the onRefresh target. Call it from a button or your code.</summary>");
            if (asyncActions.Contains(refreshTarget))
            {
                methods.Add("    public async global::System.Threading.Tasks.Task Refresh()");
                methods.Add("    {");
                methods.Add($"        await {refreshTarget}().ConfigureAwait(false);");
                methods.Add("    }");
            }
            else
            {
                methods.Add("    public void Refresh()");
                methods.Add("    {");
                methods.Add($"        {refreshTarget}();");
                methods.Add("    }");
            }
        }

        // Action methods.
        var connectorMembers = new HashSet<string>(StringComparer.Ordinal);
        foreach (FormAction action in logic.Actions)
        {
            if (!IsIdentifier(action.Name))
            {
                warnings.Add($"action name '{action.Name}' is not a valid C# identifier — skipped");
                continue;
            }

            ConnectorEmitter.EndpointBinding? binding = null;
            ConnectorRef? connector = null;
            if (action.Kind == "connector")
            {
                connector = connectors is null ? null : ConnectorBinding.ResolveConnector(connectors, action);
                if (connector is null)
                {
                    warnings.Add($"action '{action.Name}': connector '{action.Connector}' not found in this build — emitting a stub");
                }
                else
                {
                    ConnectorEndpoint? endpoint = ConnectorBinding.ResolveEndpoint(connector.Doc, action);
                    if (endpoint is null)
                    {
                        warnings.Add($"action '{action.Name}': endpoint '{action.Endpoint}' not found on '{action.Connector}' — emitting a stub");
                    }
                    else
                    {
                        binding = ConnectorEmitter.ResolveEndpoint(connector.Doc, endpoint);
                    }
                }
            }

            // Standard verbs (setValue, showMessage, runQuery, navigate) emit
            // their body directly. Other actions stay hook methods.
            bool useBinding = binding is not null && connector is not null;

            string runName = "Run" + action.Name;
            methods.Add("");
            methods.Add("    /// <summary>Runs the '" + action.Name + "' action (OnBefore → Run → OnAfter).</summary>");
            if (useBinding)
            {
                // Async: $error outputs receive the message, then the OnError hook runs.
                var errorPaths = action.Outputs.Where(o => IsErrorPath(o.Value))
                    .Select(o => $"            {ResolveExpr(o.Key)} = __error.Message;").ToList();
                methods.Add("    public async global::System.Threading.Tasks.Task " + action.Name + "()");
                methods.Add("    {");
                methods.Add("        var __cancel = false;");
                methods.Add("        OnBefore" + action.Name + "(ref __cancel);");
                methods.Add("        if (__cancel) return;");
                methods.Add("        try");
                methods.Add("        {");
                methods.Add("            await " + runName + "Async();");
                methods.Add("            OnAfter" + action.Name + "();");
                methods.Add("        }");
                methods.Add("        catch (global::System.Exception __error)");
                methods.Add("        {");
                methods.AddRange(errorPaths);
                methods.Add("            OnError" + action.Name + "(__error);");
                methods.Add("        }");
                methods.Add("    }");
            }
            else
            {
                methods.Add("    public void " + action.Name + "()");
                methods.Add("    {");
                methods.Add("        var __cancel = false;");
                methods.Add("        OnBefore" + action.Name + "(ref __cancel);");
                methods.Add("        if (__cancel) return;");
                methods.Add("        " + runName + "();");
                methods.Add("        OnAfter" + action.Name + "();");
                methods.Add("    }");
            }
            methods.Add("    /// <summary>Pre-hook — set cancel = true to stop the action.</summary>");
            methods.Add("    partial void OnBefore" + action.Name + "(ref bool cancel);");
            methods.Add("    /// <summary>Post-hook — runs after the action body.</summary>");
            methods.Add("    partial void OnAfter" + action.Name + "();");
            if (useBinding)
            {
                methods.Add("    /// <summary>Error-hook — the call threw (network / non-2xx). Surface it in your partial.</summary>");
                methods.Add("    partial void OnError" + action.Name + "(global::System.Exception error);");
            }

            if (useBinding)
            {
                EmitConnectorCall(action, connector!, binding!, runName, members, methods,
                    warnings, ns, connectorMembers, ResolveExpr, Member);
            }
            else if (IsSetValueVerb(action) is { } sv)
            {
                methods.Add($"    /// <summary>The '{action.Name}' verb — assigns {sv.target}.</summary>");
                methods.Add("    private void " + runName + "()");
                methods.Add("    {");
                methods.Add($"        {ResolveExpr(sv.target)} = {ResolveExpr(sv.value)};");
                methods.Add("    }");
            }
            else if (action.Kind.Equals("showMessage", StringComparison.OrdinalIgnoreCase))
            {
                string text = action.Args.GetValueOrDefault("text") ?? "";
                string textExpr = Logic.LogicExpression.IsValueExpression(text) ? ResolveExpr(text) : StringLiteral(text);
                string box = (action.Args.GetValueOrDefault("level") ?? "").ToLowerInvariant() switch
                {
                    "error" => "global::Ixrito.InfoBarSeverity.Error",
                    "warning" or "warn" => "global::Ixrito.InfoBarSeverity.Warning",
                    "success" => "global::Ixrito.InfoBarSeverity.Success",
                    _ => "global::Ixrito.InfoBarSeverity.Info",
                };
                methods.Add("    /// <summary>The '" + action.Name + "' verb — shows a message.</summary>");
                methods.Add("    private void " + runName + "()");
                methods.Add("    {");
                methods.Add("        if (Root.Scene is { } __scene)");
                methods.Add($"            global::Ixrito.Toast.Show(__scene, {textExpr}, severity: {box});");
                methods.Add("    }");
            }
            else if (action.Kind.Equals("runQuery", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(action.Args.GetValueOrDefault("entity"))
                && !string.IsNullOrWhiteSpace(action.Args.GetValueOrDefault("into")))
            {
                string entity = action.Args["entity"]!;
                string into = ResolveExpr(action.Args["into"]!);
                methods.Add($"    /// <summary>The '{action.Name}' verb — loads '{entity}' into {action.Args["into"]}.</summary>");
                methods.Add("    private void " + runName + "()");
                methods.Add("    {");
                methods.Add("        if (!global::Ixrito.Data.DataSources.IsConfigured) return;");
                methods.Add("        var __rows = global::Ixrito.Data.DataSources.Current.Execute(global::Ixrito.Data.Query.From(" + StringLiteral(entity) + "));");
                methods.Add("        " + into + ".Clear();");
                methods.Add("        foreach (var __row in __rows.Items) " + into + ".Add(__row);");
                methods.Add("    }");
            }
            else if (action.Kind.Equals("navigate", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(action.Args.GetValueOrDefault("to")))
            {
                methods.Add($"    /// <summary>The '{action.Name}' verb — navigates to '{action.Args["to"]}'.</summary>");
                methods.Add("    private void " + runName + "()");
                methods.Add("    {");
                methods.Add("        Root.Scene?.Navigator?.Navigate(" + StringLiteral(action.Args["to"]!) + ");");
                methods.Add("    }");
            }
            else
            {
                // Any other action gets the partial, implemented by hand.
                methods.Add(action.Kind == "connector"
                    ? "    /// <summary>The '" + action.Name + "' body — bind it to a connector endpoint in the designer, or implement here.</summary>"
                    : "    /// <summary>The '" + action.Name + "' body — implement in your partial class.</summary>");
                methods.Add("    partial void " + runName + "();");
            }
        }
    }

    /// <summary>An action that is the standard "set a bound value" verb: <c>kind</c> setValue/setProperty with target+value args.</summary>
    private static (string target, string value)? IsSetValueVerb(FormAction action)
    {
        if (!action.Kind.Equals("setValue", StringComparison.OrdinalIgnoreCase)
            && !action.Kind.Equals("setProperty", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? target = action.Args.GetValueOrDefault("target");
        string? value = action.Args.GetValueOrDefault("value");
        return !string.IsNullOrWhiteSpace(target) && value is not null ? (target, value) : null;
    }

    private static string StringLiteral(string s) => Identifiers.StringLiteral(s);

    /// <summary>
    /// Emits an action's connector call: an async method calling the endpoint
    /// and applying the action's output mapping. The client class is referenced by
    /// its deterministic name and compiled from its own <c>.generated.cs</c> in the
    /// same build — error paths go to the OnError hook instead.
    /// </summary>
    private static void EmitConnectorCall(
        FormAction action,
        ConnectorRef connector,
        ConnectorEmitter.EndpointBinding binding,
        string runName,
        List<(string member, string elementName, string typeName, Type? clr)> members,
        List<string> methods,
        List<string> warnings,
        string ns,
        HashSet<string> clientsEmitted,
        Func<string, string> resolveExpr,
        Func<string, (string member, Type clr)?> member)
    {
        string clientFqn = "global::" + ns + "." + connector.ClientClassName;
        string clientExpr = connector.ClientClassName;

        // One client per connector, shared across actions (a lazily built field).
        if (clientsEmitted.Add(connector.ClientClassName))
        {
            string slot = "__client_" + connector.ClientClassName;
            methods.Add($"    private {clientFqn}? {slot};");
            methods.Add($"    /// <summary>The typed {connector.Doc.Name} client (built once; configure auth via Configure{connector.ClientClassName}Http).</summary>");
            methods.Add("    private " + clientFqn + " " + clientExpr);
            methods.Add("    {");
            methods.Add("        get");
            methods.Add("        {");
            methods.Add("            if (" + slot + " is null)");
            methods.Add("            {");
            methods.Add("                var __http = new global::System.Net.Http.HttpClient();");
            methods.Add("                Configure" + connector.ClientClassName + "Http(__http);");
            methods.Add($"                {slot} = new {clientFqn}(__http);");
            methods.Add("            }");
            methods.Add("            return " + slot + ";");
            methods.Add("        }");
            methods.Add("    }");
            methods.Add("    /// <summary>Optional: set base address / auth headers (per-user secrets) on the " + connector.Doc.Name + " HttpClient.</summary>");
            methods.Add("    partial void Configure" + connector.ClientClassName + "Http(global::System.Net.Http.HttpClient http);");
        }

        // ---- call expression ----
        var args = new List<string>();
        foreach (EndpointParameter p in binding.PathParams)
        {
            string pp = ConnectorEmitter.CamelOf(p.Name);
            if (action.Inputs.TryGetValue(p.Name, out string? src))
            {
                args.Add($"{pp}: {ConvertTo(p.Type, resolveExpr(src))}");
            }
            else
            {
                warnings.Add($"action '{action.Name}': path parameter '{p.Name}' has no input mapping — passing default");
                args.Add($"{pp}: default!");
            }
        }

        string? requestSchema = binding.RequestSchema;
        if (requestSchema is not null)
        {
            args.Add("body: " + BuildBody(action, requestSchema, connector, ns, resolveExpr, warnings));
        }

        foreach (EndpointParameter p in binding.QueryParams)
        {
            if (action.Inputs.TryGetValue(p.Name, out string? src))
            {
                string qp = ConnectorEmitter.CamelOf(p.Name);
                args.Add($"{qp}: {ConvertTo(p.Type, resolveExpr(src))}");
            }
        }

        methods.Add($"    /// <summary>Calls {action.Connector} {action.Endpoint} and applies the output mapping.</summary>");
        methods.Add("    private async global::System.Threading.Tasks.Task " + runName + "Async()");
        methods.Add("    {");
        string call = args.Count == 0 ? "" : string.Join(", ", args);
        methods.Add($"        var __r = await {clientExpr}.{binding.MethodName}({call});");

        // Apply the output mapping ($error paths skipped), converted to the
        // target property's CLR type.
        var applies = new List<string>();
        foreach ((string targetExpr, string responsePath) in action.Outputs)
        {
            if (IsErrorPath(responsePath))
            {
                continue; // the error→state chain: handled in the generated catch
            }

            string? access = ResponseAccess(binding, responsePath, warnings, action.Name);
            if (access is null)
            {
                continue;
            }

            string expr = resolveExpr(targetExpr);
            Type? target = TargetPropertyType(targetExpr, member);
            applies.Add($"            {expr} = {ConvertToClr(target, access)};");
        }
        if (applies.Count > 0)
        {
            methods.Add("        if (__r is not null)");
            methods.Add("        {");
            methods.AddRange(applies);
            methods.Add("        }");
        }

        methods.Add("    }");
    }

    private static string ConvertTo(string schemaType, string expr) => schemaType switch
    {
        "integer" => "global::System.Convert.ToInt32(" + expr + ")",
        "number" => "global::System.Convert.ToDouble(" + expr + ")",
        "boolean" => "global::System.Convert.ToBoolean(" + expr + ")",
        _ => expr,
    };

    /// <summary>Converts a nullable JSON access to the target property's CLR type.</summary>
    private static string ConvertToClr(Type? target, string expr)
    {
        if (target == typeof(string))
        {
            return "(global::System.Convert.ToString(" + expr + ") ?? \"\")";
        }

        if (target == typeof(int))
        {
            return "global::System.Convert.ToInt32(" + expr + ")";
        }

        if (target == typeof(double) || target == typeof(float))
        {
            return "global::System.Convert.ToDouble(" + expr + ")";
        }

        if (target == typeof(bool))
        {
            return "global::System.Convert.ToBoolean(" + expr + ")";
        }

        return expr; // assigned as-is
    }

    /// <summary>Builds the request-body expression: schema literal from inputs bound as body.&lt;prop&gt;, else body.</summary>
    private static string BuildBody(FormAction action, string schema, ConnectorRef connector, string ns, Func<string, string> resolveExpr, List<string> warnings)
    {
        // Typed properties of the request schema, when the schema is known.
        Dictionary<string, string>? props = connector.Doc.Schemas
            .FirstOrDefault(s => string.Equals(s.Name, schema, StringComparison.OrdinalIgnoreCase))?.Properties;
        List<string> props2 = action.Inputs
            .Where(kv => kv.Key.StartsWith("body.", StringComparison.Ordinal))
            .Select(kv =>
            {
                string prop = kv.Key["body.".Length..];
                string type2 = props is not null && props.TryGetValue(prop, out string? t) ? t : "string";
                return ConnectorEmitter.PascalOf(prop) + " = " + ConvertTo(type2, resolveExpr(kv.Value));
            }).ToList();
        if (props2.Count > 0)
        {
            return $"new global::{ns}.{ConnectorEmitter.PascalOf(schema)} {{ {string.Join(", ", props2)} }}";
        }

        if (action.Inputs.TryGetValue("body", out string? whole))
        {
            return resolveExpr(whole);
        }

        warnings.Add($"action '{action.Name}': request body '{schema}' has no input mapping — passing default");
        return "default!";
    }

    /// <summary>
    /// Builds the C# access for a response path against the typed result:
    /// <c>$</c> → the whole <c>__r</c> (string endpoints); a JSON path →
    /// null-conditional property chain in PascalCase (schema boundary).
    /// </summary>
    private static string? ResponseAccess(ConnectorEmitter.EndpointBinding binding, string responsePath, List<string> warnings, string actionName)
    {
        string path = responsePath.Trim();
        if (path.StartsWith("$", StringComparison.Ordinal))
        {
            path = path[1..];
        }

        path = path.TrimStart('.');
        if (path.Length == 0)
        {
            return "__r";
        }

        if (binding.ResponseSchema is null)
        {
            warnings.Add($"action '{actionName}': response is text but output path '{responsePath}' was given — ignored");
            return null;
        }

        var sb = new StringBuilder("__r");
        foreach (string seg in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            sb.Append("?." + ConnectorEmitter.PascalOf(seg));
        }

        return sb.ToString();
    }

    /// <summary>The CLR type of a target expression's member property (resolved against the element's type).</summary>
    private static Type? TargetPropertyType(string targetExpr, Func<string, (string member, Type clr)?> member)
    {
        string target = targetExpr.Trim();
        int dot = target.IndexOf('.');
        (string member, Type clr)? m = dot >= 0 ? member(target[..dot]) : null;
        if (m is not (_, var ct))
        {
            return null;
        }

        string prop = target[(dot + 1)..];
        return ct.GetProperty(prop, BindingFlags.Public | BindingFlags.Instance)?.PropertyType;
    }

    private static bool IsIdentifier(string s) => Identifiers.IsIdentifier(s);

    private static bool IsErrorPath(string path) => string.Equals(path.Trim(), "$error", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Emits a component-file class: a ComponentInstance with a typed property
    /// per named element and the declared inputs, outputs and events as its
    /// public surface. No event→action wiring — the embedding form decides
    /// what the events do.
    /// </summary>
    private static Result EmitComponent(
        FormDocument document,
        string className,
        string ns,
        string relativePath,
        IReadOnlySet<string>? componentNames)
    {
        var warnings = new List<string>();

        // Every named element in the content — inputs/outputs/events point into it.
        var members = new List<(string member, string elementName, Type clr, string typeName)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        void Collect(MarkupNode node)
        {
            if (!string.IsNullOrEmpty(node.Name))
            {
                string member = Identifiers.Pascal(node.Name);
                if (member.Length == 0 || !char.IsLetter(member[0]))
                {
                    warnings.Add($"element name '{node.Name}' is not usable as a C# identifier — skipped");
                }
                else if (!seen.Add(member))
                {
                    warnings.Add($"element name '{node.Name}' maps to duplicate member '{member}' — skipped");
                }
                else
                {
                    Type? resolved = ControlRegistry.Default.Resolve(node.Type);
                    string typeName = resolved is not null ? "global::" + resolved.FullName
                        : componentNames?.Contains(node.Type) ?? false ? "global::" + ns + "." + node.Type
                        : "global::Ixrito.UiElement";
                    if (resolved is null && componentNames?.Contains(node.Type) != true)
                    {
                        warnings.Add($"unknown control type '{node.Type}' for '{node.Name}' — typed as UiElement");
                    }

                    members.Add((member, node.Name, resolved!, typeName));
                }
            }
            foreach (MarkupNode child in node.Children)
            {
                Collect(child);
            }
        }

        Collect(document.Root);

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated>");
        sb.AppendLine($"//   Generated by Ixrito.Markup.Gen from {relativePath} — do not edit.");
        sb.AppendLine("//   Put your logic in a partial class implementing OnLoaded().");
        sb.AppendLine("// </auto-generated>");
        sb.AppendLine("#nullable enable");
        sb.AppendLine($"namespace {ns};");
        sb.AppendLine();
        sb.AppendLine($"public sealed partial class {className} : global::Ixrito.Markup.ComponentInstance");
        sb.AppendLine("{");
        foreach ((string member, _, _, string typeName) in members)
        {
            sb.AppendLine($"    public {typeName} {member} {{ get; }}");
        }
        sb.AppendLine();

        foreach (ComponentInput input in document.Inputs ?? [])
        {
            (string member, PropertyInfo property)? m = ResolveInputTarget(input.BindsTo, members);
            if (m is not (var mem, var prop))
            {
                warnings.Add($"input '{input.Name}' binds to '{input.BindsTo}', which does not resolve — skipped");
                continue;
            }

            string csType = TypeRefText(prop.PropertyType);
            string propName = Identifiers.Pascal(input.Name);
            if (!string.IsNullOrEmpty(input.Description))
            {
                sb.AppendLine($"    /// <summary>{input.Description.ReplaceLineEndings(" ")}</summary>");
            }
            sb.AppendLine($"    public {csType} {propName}");
            sb.AppendLine("    {");
            sb.AppendLine($"        get => {mem}.{prop.Name};");
            sb.AppendLine($"        set => {mem}.{prop.Name} = value;");
            sb.AppendLine("    }");
            sb.AppendLine();
        }

        foreach (ComponentOutput output in document.Outputs ?? [])
        {
            (string member, PropertyInfo property)? m = ResolveOutputSource(output.ReadsFrom, members);
            if (m is not (var mem, var prop))
            {
                warnings.Add($"output '{output.Name}' reads '{output.ReadsFrom}', which does not resolve — skipped");
                continue;
            }

            if (!string.IsNullOrEmpty(output.Description))
            {
                sb.AppendLine($"    /// <summary>{output.Description.ReplaceLineEndings(" ")}</summary>");
            }
            sb.AppendLine($"    public {TypeRefText(prop.PropertyType)} {Identifiers.Pascal(output.Name)} => {mem}.{prop.Name};");
            sb.AppendLine();
        }

        var lifted = new List<string>();
        foreach (ComponentEvent evt in document.Events ?? [])
        {
            (string member, EventInfo evInfo)? e = ResolveEventSource(evt.RaisedBy, members);
            if (e is not (var mem, var ev))
            {
                warnings.Add($"event '{evt.Name}' is raised by '{evt.RaisedBy}', which does not resolve — skipped");
                continue;
            }

            Type eventType = ev.EventHandlerType!;
            string name = Identifiers.Pascal(evt.Name);
            if (!string.IsNullOrEmpty(evt.Description))
            {
                sb.AppendLine($"    /// <summary>{evt.Description.ReplaceLineEndings(" ")}</summary>");
            }
            sb.AppendLine($"    public event {TypeRefText(eventType)}? {name};");
            sb.AppendLine();

            ParameterInfo[] parameters = eventType.GetMethod("Invoke")!.GetParameters();
            string args = string.Join(", ", parameters.Select((_, i) => $"a{i}"));
            string lambda = parameters.Length == 0 ? "()"
                : parameters.Length == 1 ? "a0"
                : "(" + args + ")";
            lifted.Add($"        {mem}.{ev.Name} += {lambda} => {name}?.Invoke({args});");
        }

        sb.AppendLine($"    /// <summary>Loads {relativePath} from the application directory.</summary>");
        sb.AppendLine($"    public {className}() : this(LoadDocument())");
        sb.AppendLine("    {");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine($"    private {className}(global::Ixrito.Markup.FormDocument document)");
        sb.AppendLine("        : this(document, new global::Ixrito.Markup.FormLoader().Load(document))");
        sb.AppendLine("    {");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine($"    private {className}(global::Ixrito.Markup.FormDocument document, global::Ixrito.Markup.FormInstance component)");
        sb.AppendLine($"        : base({Identifiers.StringLiteral(className)}, component, document.Inputs, document.Outputs, document.Events)");
        sb.AppendLine("    {");
        foreach ((string member, string elementName, _, string typeName) in members)
        {
            sb.AppendLine($"        {member} = component.Find<{typeName}>({Identifiers.StringLiteral(elementName)});");
        }
        foreach (string line in lifted)
        {
            sb.AppendLine(line);
        }
        sb.AppendLine("        OnLoaded();");
        sb.AppendLine("    }");
        sb.AppendLine();
        sb.AppendLine("    private static global::Ixrito.Markup.FormDocument LoadDocument() =>");
        sb.AppendLine("        global::Ixrito.Markup.FormJson.Deserialize(global::System.IO.File.ReadAllText(");
        sb.AppendLine($"            global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, {Identifiers.StringLiteral(relativePath)})));");
        sb.AppendLine();
        sb.AppendLine("    /// <summary>Implement in your partial class — runs after all members are bound.</summary>");
        sb.AppendLine("    partial void OnLoaded();");
        sb.AppendLine("}");

        return new Result(className, sb.ToString(), warnings);
    }

    /// <summary>A type reference as C# source text (global::-qualified, nullable-stamped).</summary>
    private static string TypeRefText(Type type)
    {
        Type? underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            return TypeRefText(underlying) + "?";
        }

        if (type == typeof(string))
        {
            return "string";
        }

        if (type == typeof(bool))
        {
            return "bool";
        }

        if (type == typeof(int))
        {
            return "int";
        }

        if (type == typeof(float))
        {
            return "float";
        }

        if (type == typeof(double))
        {
            return "double";
        }

        if (type.IsGenericType)
        {
            string def = type.GetGenericTypeDefinition().FullName!;
            def = def[..def.IndexOf('`')];
            string args = string.Join(", ", type.GetGenericArguments().Select(TypeRefText));
            return $"global::{def.Replace('+', '.')}<{args}>";
        }

        return "global::" + type.FullName!.Replace('+', '.');
    }

    /// <summary>Resolves an input <c>bindsTo</c> (<c>element.Property</c>) to a member and its publicly settable property.</summary>
    internal static (string member, PropertyInfo property)? ResolveInputTarget(
        string bindsTo, List<(string member, string elementName, Type clr, string typeName)> members)
    {
        int dot = bindsTo.IndexOf('.');
        if (dot <= 0 || dot >= bindsTo.Length - 1)
        {
            return null;
        }

        string elementName = bindsTo[..dot];
        string propName = bindsTo[(dot + 1)..];

        var m = members.FirstOrDefault(m =>
            string.Equals(m.elementName, elementName, StringComparison.OrdinalIgnoreCase));
        if (m.clr is null)
        {
            return null;
        }

        PropertyInfo? prop = m.clr.GetProperty(
            propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return prop is not null && prop.SetMethod?.IsPublic == true ? (m.member, prop) : null;
    }

    /// <summary>Resolves an output <c>readsFrom</c> (<c>element.Property</c>) to a member and its publicly readable property.</summary>
    internal static (string member, PropertyInfo property)? ResolveOutputSource(
        string readsFrom, List<(string member, string elementName, Type clr, string typeName)> members)
    {
        int dot = readsFrom.IndexOf('.');
        if (dot <= 0 || dot >= readsFrom.Length - 1)
        {
            return null;
        }

        var m = members.FirstOrDefault(m =>
            string.Equals(m.elementName, readsFrom[..dot], StringComparison.OrdinalIgnoreCase));
        PropertyInfo? prop = m.clr?.GetProperty(readsFrom[(dot + 1)..],
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        return prop is not null && prop.GetMethod?.IsPublic == true ? (m.member, prop) : null;
    }

    /// <summary>Resolves an event <c>raisedBy</c> (<c>element.Event</c>) to a member's public event.</summary>
    internal static (string member, EventInfo evt)? ResolveEventSource(
        string raisedBy, List<(string member, string elementName, Type clr, string typeName)> members)
    {
        int dot = raisedBy.IndexOf('.');
        if (dot <= 0 || dot >= raisedBy.Length - 1)
        {
            return null;
        }

        string elementName = raisedBy[..dot];
        string eventName = raisedBy[(dot + 1)..];

        var m = members.FirstOrDefault(m =>
            string.Equals(m.elementName, elementName, StringComparison.OrdinalIgnoreCase));
        EventInfo? ev = m.clr?.GetEvents().FirstOrDefault(e =>
            string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
        return ev is not null ? (m.member, ev) : null;
    }
}
