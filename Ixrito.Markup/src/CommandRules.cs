using System.Collections.Generic;

namespace Ixrito.Markup
{
    /// <summary>
    /// The INTRA-FILE defects in commands — the read-time checks an agent needs to fix what it
    /// just wrote. Every one a property of the one document: missing or duplicate command id,
    /// missing label, a navigate target that does not resolve, a connector command that names
    /// no operation.
    /// </summary>
    public static class CommandRules
    {
        public const string TargetCode = "command-target";
        public const string SlotCode = "command-slot";

        /// <param name="entity">The entity being validated.</param>
        /// <param name="known">
        /// Other entities by name; when given, a navigate command is resolved against it so a
        /// route pointing at an empty slot is caught. Null checks resolution on this entity only.
        /// </param>
        public static IReadOnlyList<FormProblem> Validate(
            EntityDocument entity,
            IReadOnlyDictionary<string, EntityDocument>? known = null)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var problems = new List<FormProblem>();
            // Case-insensitive, so "Save" and "save" count as the same id and the second is
            // reported.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var command in entity.Commands)
            {
                // An empty id falls back to the label, so the report line still names something;
                // with both empty the problem is reported against an empty name.
                var where = command.Id is { Length: > 0 } id ? id : command.Label;

                // An empty id is reported once and never enters the id set, so several id-less
                // commands do not also count as duplicates of each other.
                if (command.Id.Length == 0)
                    problems.Add(new FormProblem(SlotCode, where,
                        "has no id — the id is what commandInvoked raises, so a command without one can never be handled"));
                else if (!ids.Add(command.Id))
                    problems.Add(new FormProblem(SlotCode, where,
                        "is the second command with id '" + command.Id
                        + "' — one of the two would never fire"));

                if (command.Label.Length == 0)
                    problems.Add(new FormProblem(SlotCode, where,
                        "has no label — the band would draw an empty button"));

                // Only navigate and connector actions carry a target to check; any other kind
                // passes without a target problem.
                switch (command.Action.Kind)
                {
                    case EntityCommandActionKind.Navigate:
                        CheckNavigate(entity, command, known, problems, where);
                        break;
                    case EntityCommandActionKind.Connector:
                        if (command.Action.Connector is not { Length: > 0 })
                            problems.Add(new FormProblem(TargetCode, where,
                                "is a connector command and names no operation"));
                        break;
                }
            }
            return problems;
        }

        /// <summary>The action, for a report line, in the editor's words.</summary>
        public static string Describe(EntityCommandAction action)
        {
            ArgumentNullException.ThrowIfNull(action);
            return action.Kind switch
            {
                EntityCommandActionKind.Navigate =>
                    "navigate " + (action.Entity is { Length: > 0 } e ? e : "(this entity)") + " "
                    + EntityRouteRules.Name(action.Intent),
                EntityCommandActionKind.Connector =>
                    "connector " + (action.Connector is { Length: > 0 } c ? c : "(none)"),
                _ => "save",
            };
        }

        private static void CheckNavigate(
            EntityDocument entity, EntityCommand command,
            IReadOnlyDictionary<string, EntityDocument>? known,
            List<FormProblem> problems, string where)
        {
            // An empty entity on a navigate action means this entity, so a self-route resolves
            // without the known set.
            var target = command.Action.Entity is { Length: > 0 } named ? named : entity.Name;
            // The name comparison ignores case, matching the id rule; a target equal to this
            // entity's name never consults the known set.
            var resolved = string.Equals(target, entity.Name, StringComparison.OrdinalIgnoreCase)
                ? entity
                : known?.GetValueOrDefault(target);

            // An unresolved target is reported only when a known set was passed; with null, a
            // route to another entity is left unchecked.
            if (resolved is null)
            {
                // Without the known set there is nothing to resolve against.
                if (known is not null)
                    problems.Add(new FormProblem(TargetCode, where,
                        "navigates to '" + target + "', which is not an entity here"));
                return;
            }

            var route = EntityRouteRules.Resolve(resolved, command.Action.Intent);
            // A route that resolves but has an empty target is the empty slot the known set exists
            // to catch.
            if (route.Target.Length == 0)
                problems.Add(new FormProblem(TargetCode, where,
                    "navigates to " + target + "'s " + EntityRouteRules.Name(command.Action.Intent)
                    + " route, which answers with nothing"));
        }
    }
}
