namespace Ixrito.Markup;

using System.Collections.Generic;

/// <summary>Writes the form behaviour that saves a published form's values.</summary>
/// <remarks>
/// This decides one thing: which submit control saves the record.
/// With exactly one named Button nothing can be missed, so it is the
/// one that is wired; with several, nothing here can see which one the
/// layout means, and the page is refused with the candidates rather
/// than guessed at — Cancel that wrote a record is an outcome no one
/// chose. Naming the submit control makes it bind.
/// </remarks>
public static class AuthoredFormBehaviour {
    /// <summary>The property form values are read from.</summary>
    /// <remarks>Single-value controls only. Any other control type yields null, and the control is refused.</remarks>
    private static string? ValueProperty(string controlType) =>
        controlType switch {
            "TextBox" or "TextArea" or "PasswordBox" or "SearchBox" => "Text",
            "NumericUpDown" => "Value",
            "CheckBox" or "ToggleSwitch" => "IsChecked",
            "DatePicker" => "SelectedDate",
            "ComboBox" => "SelectedItem",
            "LookupBox" => "SelectedId",
            _ => null,
        };

    /// <summary>Decides whether this form's own values can be saved today.</summary>
    /// <remarks>
    /// <para>
    /// The submit control is the form's named Button. With one, nothing
    /// can be missed; with several, nothing here can see which one the
    /// layout means, so the page is refused with the candidates rather
    /// than guessed at. A guess between Save and Cancel produces a
    /// Cancel that writes a record — the one outcome no one chose.
    /// Naming the submit control makes it bind.
    /// </para>
    /// </remarks>
    /// <param name="form">The form as authored.</param>
    /// <param name="entity">The entity the form edits.</param>
    /// <param name="submitControl">
    /// The button that saves. Required when the form has more than one
    /// named Button; ignored when it has exactly one.
    /// </param>
    public static BehaviourDecision Bind(
        FormDocument form,
        EntityDocument entity,
        string? submitControl = null) {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(entity);

        List<BehaviourRefusal> refusals = [];

        // Only named Buttons count, because an event can only target a control by name. Nested
        // buttons are found because Walk visits every descendant, the root included.
        var buttons = Walk(form.Root)
            .ToList()
            .Where(n => n.Type == "Button" && !string.IsNullOrEmpty(n.Name))
            .Select(n => n.Name!)
            .ToList();

        // Resolve which button saves. One button is unambiguous;
        // anything else needs the developer to say.
        var submit = submitControl;
        // A supplied submitControl is never resolved from the button count; it must name an
        // existing Button.
        if (submit is null) {
            if (buttons.Count == 1)
                submit = buttons[0];
            else if (buttons.Count == 0)
                refusals.Add(new BehaviourRefusal(
                    "The form has no named Button, so there is nothing to save it. "
                    + "Add one, or name the control that should submit."));
            else
                refusals.Add(new BehaviourRefusal(
                    $"The form has {buttons.Count} named buttons ({string.Join(", ", buttons)}) and " +
                    "no rule picks between them. Name the one that submits — wiring the wrong button " +
                    "produces a Cancel that writes a record."));
        } else if (!buttons.Contains(submit, StringComparer.Ordinal)) {
            // An explicit submitControl is checked even when there is exactly one button, so a
            // misspelt name is refused rather than silently replaced.
            refusals.Add(new BehaviourRefusal(
                $"'{submit}' is not a named Button in this form. Buttons: " +
                (buttons.Count == 0 ? "none" : string.Join(", ", buttons))));
        }

        // Which controls supply which attributes, on which property.
        var projection = FormEntityProjection.Project(form, entity.Name);

        // "_id" is left out, so a control supplying it is refused as if the entity lacked that
        // attribute.
        var entityAttributes = entity.Attributes
            .Where(a => a.Name != "_id")
            .Select(a => a.Name)
            .ToHashSet(StringComparer.Ordinal);

        var bindings = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in projection.Fields) {
            // An attribute the form supplies but the entity lacks is refused rather than dropped,
            // since the form may not have been published yet.
            if (!entityAttributes.Contains(field.Attribute.Name)) {
                refusals.Add(new BehaviourRefusal(
                    $"'{field.ControlName}' supplies '{field.Attribute.Name}', which {entity.Name} does " +
                    "not have. Publish the form first, or remove the control."));
                continue;
            }

            var value = ValueProperty(field.ControlType);
            if (value is null) {
                refusals.Add(new BehaviourRefusal(
                    $"'{field.ControlName}' is a {field.ControlType}, which carries no value this " +
                    "binding understands."));
                continue;
            }

            // The value is "Control.Property", e.g. a TextBox named Title supplying "title" maps
            // title to "Title.Text". A later field for the same attribute overwrites the earlier
            // one.
            bindings[field.Attribute.Name] = field.ControlName + "." + value;
        }

        // Any refusal stops here, before the connector is looked up. The decision still carries
        // the partial bindings and whatever submit was resolved, so every reason is reported at
        // once instead of only the first.
        if (refusals.Count > 0)
            return new BehaviourDecision(null, submit, bindings, refusals);

        // The connector and endpoint are not chosen: this form edits
        // the entity, so the entity's API connector and its POST
        // endpoint are the write point.
        var connector = EntityRules.ApiConnector(entity);
        // Single throws if the connector has no POST endpoint, or more than one, for this entity,
        // so that must hold by the time the form is bound.
        var endpoint = connector.Endpoints.Single(
            e => e.Id == EntityRules.EndpointIdFor(entity, "post"));

        var action = new FormAction { Name = EntityFormRules.SaveActionName(entity) };
        ConnectorBinding.Bind(action, connector, endpoint);
        // Each bound attribute becomes a request body input keyed "body.<attribute>".
        foreach (var (attribute, expression) in bindings)
            action.Inputs["body." + attribute] = expression;

        var behaviour = new FormLogic {
            Connectors = { connector.Name },
            Events = { new FormEvent { Control = submit, Event = "Clicked", Action = action.Name } },
            Actions = { action },
        };

        return new BehaviourDecision(behaviour, submit, bindings, []);
    }

    /// <summary>
    /// Depth-first, parent before children. The recursion deepens with nesting, so very deep markup
    /// grows the stack.
    /// </summary>
    private static IEnumerable<MarkupNode> Walk(MarkupNode node) {
        yield return node;
        foreach (var child in node.Children)
            foreach (var descendant in Walk(child))
                yield return descendant;
    }
}
