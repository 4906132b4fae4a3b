namespace Ixrito.Markup;

/// <summary>
/// The rules a supplement's shell is checked against: each shell item resolving against that
/// supplement's own files.
/// </summary>
public static class ShellRules
{
    /// <summary>The diagnostic code for a shell item that does not resolve against its own supplement's files.</summary>
    public const string TargetCode = "shell-target";

    /// <summary>The diagnostic code for an include that names no module the host carries.</summary>
    public const string IncludeCode = "shell-include";

    /// <summary>
    /// The whole shape rule, in one sentence a person can act on — null when the target is a shape.
    /// </summary>
    public static string? ShapeProblem(ShellTarget? target)
    {
        if (target is null)
            return "no target";
        var named = new[] { target.Entity, target.Form, target.Section, target.Url }
            .Count(v => !string.IsNullOrWhiteSpace(v));
        if (named == 0)
            return "the target names nothing — give it an entity, a form, a section or a url";
        if (named > 1)
            return "the target names more than one thing — an entity, a form, a section OR a url";
        if (!string.IsNullOrWhiteSpace(target.Intent) && string.IsNullOrWhiteSpace(target.Entity))
            return "intent only means something with an entity";
        // The intent is checked only after the entity is known to be present, so a bad intent
        // without an entity reports the entity problem first.
        if (!string.IsNullOrWhiteSpace(target.Intent) && !EntityRouteRules.TryParse(target.Intent, out _))
            return $"'{target.Intent}' is not an intent — main, home or lookup";
        if (!string.IsNullOrWhiteSpace(target.Url) && !Uri.TryCreate(target.Url, UriKind.Absolute, out _))
            return $"'{target.Url}' is not an absolute url";
        return null;
    }

    /// <summary>What this target names: an entity, a form, a section, or otherwise a url.</summary>
    public static ShellTargetKind Kind(ShellTarget target)
        => string.IsNullOrWhiteSpace(target.Entity) ? (string.IsNullOrWhiteSpace(target.Form)
                ? (string.IsNullOrWhiteSpace(target.Section) ? ShellTargetKind.Url : ShellTargetKind.Section)
                : ShellTargetKind.Form)
            : ShellTargetKind.Entity;

    /// <summary>
    /// Resolves one target against its supplement's own file set — null when it does not resolve.
    /// </summary>
    /// <remarks>
    /// An entity target resolves against the supplement's own entities under its intent. Forms,
    /// sections and urls resolve against nothing this object model holds, so they stand as named.
    /// </remarks>
    public static ShellResolution? Resolve(ShellTarget target, IReadOnlyList<EntityDocument> entities)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(entities);
        // Shape is rechecked here so Kind never has to guess among several named fields.
        if (ShapeProblem(target) is not null)
            return null;
        var kind = Kind(target);
        if (kind == ShellTargetKind.Entity)
        {
            // Entity names match without regard to case; the first match wins if two entities
            // share a name.
            var entity = entities.FirstOrDefault(e =>
                string.Equals(e.Name, target.Entity, StringComparison.OrdinalIgnoreCase));
            if (entity is null)
                return null;
            // An absent intent falls to the enum's default value instead of failing.
            var intent = EntityRouteRules.TryParse(target.Intent, out var parsed) ? parsed : default;
            var answer = EntityRouteRules.Resolve(entity, intent);
            return new ShellResolution(kind, answer.Target, answer.Layer);
        }
        // Forms and sections are not looked up here; Validate checks them against name lists only
        // when those lists are given.
        if (kind is ShellTargetKind.Form)
            return new ShellResolution(kind, target.Form);
        if (kind is ShellTargetKind.Section)
            return new ShellResolution(kind, target.Section);
        return new ShellResolution(kind, target.Url);
    }

    /// <summary>
    /// Checks one supplement's own shell against its own files. Empty when the shell is well-formed.
    /// </summary>
    /// <param name="document">The shell under review.</param>
    /// <param name="entities">The supplement's own entity files — the only scope entity targets resolve in.</param>
    /// <param name="formNames">The form names the supplement declares, when known.</param>
    /// <param name="sectionNames">The host's own section names, when known.</param>
    /// <param name="modules">The ids of the modules this host carries — an include names one of those, and nothing else.</param>
    public static IReadOnlyList<ShellProblem> Validate(ShellDocument document,
        IReadOnlyList<EntityDocument> entities,
        IReadOnlyCollection<string>? formNames = null,
        IReadOnlyCollection<string>? sectionNames = null, IReadOnlyCollection<string>? modules = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var problems = new List<ShellProblem>();
        void CheckTarget(ShellTarget? target, string where)
        {
            var shape = ShapeProblem(target);
            if (shape is not null)
            {
                problems.Add(new ShellProblem(TargetCode, where, shape));
                return;
            }
            // target is non-null here because ShapeProblem returns a message for null.
            var resolved = Resolve(target!, entities);
            switch (Kind(target!))
            {
                case ShellTargetKind.Entity:
                    if (resolved is null)
                        problems.Add(new ShellProblem(TargetCode, where,
                            $"names entity '{target!.Entity}', which is not an entity in this solution"));
                    break;
                case ShellTargetKind.Form:
                    // A null name list skips the check entirely, while an empty list rejects every
                    // form.
                    if (formNames is not null && !formNames.Contains(target!.Form!, StringComparer.OrdinalIgnoreCase))
                        problems.Add(new ShellProblem(TargetCode, where,
                            $"names form '{target.Form}', which is not a form in this solution"));
                    break;
                case ShellTargetKind.Section:
                    if (sectionNames is not null && !sectionNames.Contains(target!.Section!, StringComparer.OrdinalIgnoreCase))
                        problems.Add(new ShellProblem(TargetCode, where,
                            $"names section '{target.Section}', which this app does not have"));
                    break;
            }
        }
        void CheckSection(ShellSection section, string where)
        {
            if (!string.IsNullOrWhiteSpace(section.Include))
            {
                // Reported even when the module exists, and both include problems can be raised
                // for one section.
                if (section.Target is not null || section.Text.Length > 0 || section.Glyph.Length > 0)
                    problems.Add(new ShellProblem(IncludeCode, where, "an include stands alone — no glyph, text or target beside it"));
                if (modules is not null && !modules.Contains(section.Include, StringComparer.OrdinalIgnoreCase))
                    problems.Add(new ShellProblem(IncludeCode, where, $"includes '{section.Include}', which is not a module this host carries"));
                // An include section never has its target checked, even a malformed one beside it.
                return;
            }
            CheckTarget(section.Target, where);
        }
        void CheckGroup(IEnumerable<ShellSection> sections, string band)
        {
            var index = 0;
            foreach (var section in sections)
                CheckSection(section, $"rail.{band}[{index++}]" + (section.Text.Length > 0 ? $" '{section.Text}'" : ""));
        }

        CheckGroup(document.Rail.Sections, "sections");
        CheckGroup(document.Rail.Bottom, "bottom");
        // Contexts, header actions and rail lead acts are not checked here.
        if (document.Body.Default is { } resting)
            CheckTarget(resting, "body.default");

        return problems;
    }
}
