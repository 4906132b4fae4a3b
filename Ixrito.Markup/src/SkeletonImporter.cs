using System.Text.Json;

namespace Ixrito.Markup;

/// <summary>
/// The schema said the handoff is shaped like a markup form. This says the handoff is a valid
/// <em>instance</em> of the skeleton — and then does the one thing nothing else does: it
/// <strong>expands</strong> the skeleton with the handoff's layout and hands the result to
/// <see cref="FormLoader"/>. From there every form rule applies unchanged: types resolve through the
/// same <see cref="ControlRegistry"/>, properties through the same member lookup the binder uses.
/// What this class owns is the comparison the form rules cannot make, because a form has no
/// slots, no contract and no skeleton behind it:
/// <list type="bullet">
/// <item>every slot the skeleton catalogues has a hole in the tree, and every fill respects the slot's count (one, or at most Max),</item>
/// <item>every filler's type is among the catalogue's <c>accepts</c> for that slot — a dialog is not a survey field,</item>
/// <item>every filler's properties are ones the toolkit has — the form loader's finding, one step earlier,</item>
/// <item>every owned control the catalogue names resolves, with the properties it names,</item>
/// <item>and the direction markers: <c>pending</c> on a skeleton that has landed says so, a proposal says so,
///       an unsized alignment says so — information or warnings, so they never stop a build but every
///       session sees them until they are gone.</item>
/// </list>
///
/// <para><strong>Checking and importing.</strong> <see cref="Check"/> runs against a skeleton alone —
/// contract empty — and says the skeleton's half: tree, registry, pending markers.
/// <see cref="Import"/> runs the same body against a real handoff, so what is checked lives in one place.</para>
/// </summary>
public static class SkeletonImporter
{
    /// <summary>
    /// Seat-to-middle: the sugar a contract may write for the toolkit's middle browser.
    /// Every consumer of the contract reads it as a <c>PageHost</c>.
    /// </summary>
    public const string HostFill = "Host";

    /// <summary>The form-side name of the toolkit's middle-browser control — markup names the control type it renders.</summary>
    private const string HostControl = "PageHost";

    /// <summary>
    /// Checks the skeleton alone against an empty contract, so only skeleton-side findings can
    /// arise.
    /// </summary>
    public static SkeletonImport Check(SkeletonDocument skeleton,
                                       ControlRegistry registry = null)
        => Run(skeleton, SkeletonContract.Empty(skeleton), registry, skeletonOnly: true);

    /// <summary>
    /// Checks a real handoff; a form document is produced only when no error is found.
    /// </summary>
    public static SkeletonImport Import(SkeletonDocument skeleton, SkeletonContract contract,
                                        ControlRegistry registry = null)
        => Run(skeleton, contract, registry, skeletonOnly: false);

    /// <summary>
    /// <para><strong>The skeleton-only mode</strong> — <see cref="Check"/>'s: Run against an
    /// empty handoff. One body, one mode switch — not two methods that must be kept in step.
    /// Without a handoff the handoff-side findings simply do not occur: the pattern and version
    /// of the contract are not compared, required slots are not demanded, and the inventory is
    /// not compared against the slots. The expansion still runs on whatever the empty contract
    /// yields.</para>
    /// </summary>
    private static SkeletonImport Run(SkeletonDocument skeleton, SkeletonContract contract,
                                      ControlRegistry registry, bool skeletonOnly)
    {
        // Without a registry both modes check against the default toolkit.
        registry ??= ControlRegistry.Default;

        var findings = new List<ImportFinding>();
        void Error(string where, string message) => findings.Add(new ImportFinding(FindingLevel.Error, where, message));

        // Direction markers and deliberate omissions are INFORMATION: they are not a handoff to be
        // fixed, but every session that builds from this skeleton sees them until the skeleton is
        // revised. Warning is for "the author probably meant something else".
        void Warning(string where, string message) => findings.Add(new ImportFinding(FindingLevel.Warning, where, message));
        void Note(string where, string message) => findings.Add(new ImportFinding(FindingLevel.Info, where, message));
        // The handoff's own header is checked only when a real handoff is given.
        if (!skeletonOnly)
        {
            // Without a layout section the pattern and version are not compared, but the remaining
            // checks still run.
            if (!contract.HasLayout)
                Error("contract", "the handoff has no layout section; nothing says which slot each control fills");
            else
            {
                // PatternNames.Same lets renamed patterns match. The second test only notes
                // spellings that differ beyond letter case.
                if (!PatternNames.Same(contract.Pattern, skeleton.Pattern))
                    Error("contract", $"written against pattern '{contract.Pattern}', skeleton is '{skeleton.Pattern}'");
                else if (!string.Equals(contract.Pattern, skeleton.Pattern, StringComparison.OrdinalIgnoreCase))
                    Note("contract", $"written against '{contract.Pattern}', which is now called '{PatternNames.Canonical(contract.Pattern)}' — re-export with the current name when convenient");
                // Versions must match exactly; a newer skeleton rejects an older handoff.
                if (contract.Version != skeleton.Version)
                    Error("contract", $"written against skeleton v{contract.Version}, skeleton is v{skeleton.Version}");
            }
        }

        // The tree is the contract for WHERE things go; the slot catalogue is the contract for WHAT
        // goes there and HOW MANY. They must agree about which holes exist.
        var slotHoles = new Dictionary<string, SkeletonNode>(StringComparer.OrdinalIgnoreCase);

        void Walk(SkeletonNode node)
        {
            if (node.IsSlot)
            {
                // Keys compare ignoring case, so holes named "Body" and "body" count as the same
                // slot twice.
                if (!skeleton.Slots.ContainsKey(node.Slot))
                    Error($"skeleton {node.Label}", "the tree has a hole the slot catalogue does not list");
                else if (!slotHoles.TryAdd(node.Slot, node))
                    Error($"skeleton {node.Label}", "the tree has this slot hole twice");
            }
            else if (node.IsOwned)
            {
                if (!skeleton.Owned.ContainsKey(node.Owned))
                    Error($"skeleton {node.Label}", "the tree has an owned hole the owned catalogue does not list");
            }
            else
            {
                var type = ResolveType(registry, node.Type, $"skeleton {node.Label}", Error);
                if (type != null)
                {
                    foreach (var property in node.Properties.Keys)
                        CheckProperty(type, property, $"skeleton {node.Label}", Error);
                    // A pending property is reported once the toolkit accepts it, i.e. PropertyGap
                    // finds nothing to object to.
                    foreach (var pending in node.PendingProperties)
                        if (PropertyGap(type, pending) == null)
                            Note($"skeleton {node.Label}", $"pending property '{pending}' has landed");
                    foreach (var line in UnsizedAlignment(type, node.Properties))
                        Warning($"skeleton {node.Label}", line);
                }
            }
            foreach (var child in node.Children) Walk(child);
        }
        // Walking first fills slotHoles, which the catalogue comparison below depends on.
        Walk(skeleton.Root);

        // The owned catalogue against the toolkit.
        foreach (var (id, owned) in skeleton.Owned)
        {
            var type = ResolveType(registry, owned.Type, $"skeleton owned {id}", Error);
            if (type != null)
                foreach (var property in owned.Properties.Keys)
                    CheckProperty(type, property, $"skeleton owned {id}", Error);
        }

        // A type the toolkit has not registered is not in the toolkit.
        bool Resolves(string typeName) => !registry.IsRegistered(typeName);
        // Subclasses of Button count, so a derived button type also triggers the variant warning.
        bool IsAButton(string typeName)
        {
            var t = registry.Resolve(typeName);
            return t is not null && typeof(Button).IsAssignableFrom(t);
        }

        // The catalogue against the tree.
        foreach (var (slot, spec) in skeleton.Slots)
        {
            if (!slotHoles.ContainsKey(slot))
                Error($"skeleton slot {slot}", "listed in the slot catalogue but the tree has no hole for it");

            // Collects the accepted type names the registry has not registered.
            var notInToolkit = spec.Accepts.Where(Resolves).ToList();
            // The pending note only appears once every accepted type resolves; one missing type
            // keeps it an error.
            if (notInToolkit.Count > 0)
                Error($"skeleton slot {slot}", $"accepts {string.Join(", ", notInToolkit)}, not in the toolkit");
            else if (spec.Pending)
                Note($"skeleton slot {slot}", "marked pending, and every type it accepts is now in the toolkit");

            if (slotHoles.TryGetValue(slot, out var hole))
            {
                foreach (var typeName in spec.Accepts)
                {
                    var type = registry.Resolve(typeName);
                    if (type == null) continue; // already an error above
                    foreach (var property in hole.Defaults.Keys)
                        CheckProperty(type, property, $"skeleton slot {slot} default", Error);
                }

                // The kit has one button, styled by its Variant. A Button fill whose hole's
                // defaults name no variant renders Primary but says nothing. One warning, once
                // per slot: silence and implicit accent are the bug, not the variant.
                if (spec.Accepts.Any(IsAButton)
                    && !hole.Defaults.Keys.Any(k => k.Equals("Variant", StringComparison.OrdinalIgnoreCase)))
                    Warning($"skeleton slot {slot}", "accepts Button but its defaults state no variant, so every fill renders Primary (accent) unless the contract says otherwise — put the row's variant in the hole's defaults");
            }
        }

        // The contract against the skeleton.
        var resolvedFills = new Dictionary<string, IReadOnlyList<(string name, string type)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (slot, contractFills) in contract.Slots)
        {
            if (!skeleton.Slots.TryGetValue(slot, out var skeletonFills))
            {
                Error($"contract slot {slot}", "the skeleton has no such slot (see proposedSlots for the way to ask for one)");
                continue;
            }
            // Both count checks can fire for the same slot when it is single and also has a Max.
            if (!skeletonFills.Many && contractFills.Count > 1)
                Error($"contract slot {slot}", $"takes one control; {contractFills.Count} given");
            if (skeletonFills.Max is int max && contractFills.Count > max)
                Error($"contract slot {slot}", $"takes at most {max}; {contractFills.Count} given");

            // Acceptance is checked against the control BEFORE the registry answers about
            // it: an unknown type would otherwise parade around as an unknown TYPE when the
            // control is simply one the skeleton's slot does not take.
            var fills = new List<(string name, string type)>();
            foreach (var control in contractFills)
            {
                if (!contract.Controls.TryGetValue(control, out var spec))
                {
                    Error($"contract slot {slot}", $"fill '{control}' is not in the controls inventory");
                    continue;
                }
                // A control with no toolkit type stops here, before the acceptance and property
                // checks.
                if (string.IsNullOrEmpty(spec.Type))
                {
                    Error($"contract {control}", $"has no toolkit type (only the prose \"{spec.Prose}\")");
                    continue;
                }

                // Seat-to-middle may write "Host" where the toolkit renders a PageHost: accept
                // the sugar for what the kit actually renders.
                bool hostApi = IsHost(spec.Type);
                // A Host or PageHost fill is tested against the accepts list as a PageHost and is
                // resolved as a PageHost below.
                if (!skeletonFills.Accepts.Contains(hostApi ? HostControl : spec.Type, StringComparer.OrdinalIgnoreCase))
                    Error($"contract {control}", $"is a {spec.Type}; slot {slot} accepts {string.Join(", ", skeletonFills.Accepts)}");

                // A host fill resolves as PageHost, whichever spelling the contract used.
                var type = ResolveType(registry, hostApi ? HostControl : spec.Type, $"contract {control}", Error);
                if (type == null) continue;

                foreach (var property in spec.Properties.Keys)
                    CheckProperty(type, property, $"contract {control}", Error);

                fills.Add((control, spec.Type));
            }
            resolvedFills[slot] = fills;
        }

        // Every slot the skeleton requires must be filled by the handoff.
        if (!skeletonOnly)
            foreach (var (slot, spec) in skeleton.Slots)
            {
                if (!spec.Required) continue;
                // A required slot listed with an empty fill list does not count as filled.
                if (!contract.Slots.TryGetValue(slot, out var filled) || filled.Count == 0)
                    Error($"contract slot {slot}", "required by the skeleton and not filled");
            }

        // A control switched on needs no finding; only an unknown id or a switch-off is reported.
        foreach (var (id, owned) in contract.Owned)
        {
            if (!skeleton.Owned.ContainsKey(id))
                Error($"contract owned {id}", "the skeleton owns no such control");
            else if (!owned)
                Note($"contract owned {id}", "switched off by the screen");
        }

        // A proposal says where skeleton vN+1 would ask for this fill. So it says so: every
        // proposed slot is a warning, every session it still stands.
        foreach (var proposal in contract.ProposedSlots)
            Warning($"contract proposedSlots {proposal.Name}", $"skeleton v{skeleton.Version + 1} candidate, filled by {string.Join(", ", proposal.Fill)}: {proposal.Why}");

        // A control in the inventory that no slot or proposal claims would silently go unused.
        if (!skeletonOnly)
        {
            // Fills named only in a proposal count as claimed, so they raise no note.
            var claimed = new HashSet<string>(contract.Slots.Values.SelectMany(x => x)
                                        .Concat(contract.ProposedSlots.SelectMany(p => p.Fill)),
                                        StringComparer.OrdinalIgnoreCase);
            // The note is keyed by each spec's Id, not by its inventory key.
            foreach (var spec in contract.Controls.Values)
                if (!claimed.Contains(spec.Id))
                    Note($"contract {spec.Id}", $"in the inventory but in no slot ({spec.Prose ?? spec.Type ?? "?"})");
        }

        // Any error stops here, before expansion. Expansion depends on this: every fill name has
        // passed the inventory lookup and every owned hole has passed the catalogue lookup, so the
        // indexers in Expand and ExpandMany cannot miss. Warnings and notes never block.
        if (findings.Any(f => f.Level == FindingLevel.Error))
            return new SkeletonImport { Findings = findings };

        // Expand, then hand the expanded document to the form pipeline. A skeleton whose root
        // expands to nothing becomes an empty panel; anything the loader says below lands in
        // the same findings list.
        var expanded = Expand(skeleton.Root, skeleton, contract) ?? new MarkupNode { Type = "Panel" };
        // The form's entity comes from the handoff; the skeleton supplies none.
        var document = new FormDocument { Entity = contract.Entity, Root = expanded };

        try
        {
            // Only MarkupException becomes a finding and leaves Document null; any other exception
            // propagates to the caller.
            new FormLoader(registry).Load(document);
        }
        catch (MarkupException exception)
        {
            Error("expanded form", exception.Message);
            return new SkeletonImport { Findings = findings };
        }

        // Document is set only on this path, so Succeeded means the loader accepted the expanded
        // form.
        return new SkeletonImport { Findings = findings, Document = document };
    }

    /// <summary>
    /// Expands one skeleton node against the contract. A slot's fills become sibling nodes in the
    /// slot's position — which is exactly how markup expresses "add these children where that one
    /// stood". An omitted <c>Many</c> slot contributes nothing.
    /// </summary>
    private static MarkupNode Expand(SkeletonNode node, SkeletonDocument skeleton,
                                     SkeletonContract contract)
    {
        // An owned hole is the skeleton's own markup. It appears once where it stands, unless
        // the contract switches it off.
        if (node.IsOwned)
        {
            // An owned control the contract does not mention is shown; only an explicit false
            // removes it.
            if (contract.Owned.TryGetValue(node.Owned, out var shown) && !shown) return null;
            // Safe to index because Walk already reported any owned hole the catalogue lacks, and
            // that error stopped the run.
            var owned = skeleton.Owned[node.Owned];
            var markup = new MarkupNode { Type = owned.Type, Name = node.Owned };
            foreach (var (property, value) in owned.Properties) markup.Properties[property] = value;
            return markup;
        }

        // A node without a type becomes an empty type name and is left to the form loader.
        var result = new MarkupNode { Type = node.Type ?? "", Name = node.Name };
        foreach (var (property, value) in node.Properties) result.Properties[property] = value;

        foreach (var child in node.Children)
            foreach (var expandedChild in ExpandMany(child, skeleton, contract)) result.Children.Add(expandedChild);

        return result;
    }

    private static IEnumerable<MarkupNode> ExpandMany(SkeletonNode node, SkeletonDocument skeleton,
                                                      SkeletonContract contract)
    {
        if (!node.IsSlot)
        {
            var expanded = Expand(node, skeleton, contract);
            if (expanded != null) yield return expanded;
            yield break;
        }

        // A slot the contract does not fill contributes nothing. With an empty handoff every slot
        // hole vanishes from the expanded tree.
        if (!contract.Slots.TryGetValue(node.Slot, out var fills)) yield break;

        foreach (var name in fills)
        {
            // The indexer holds because an unknown fill was already an error, and errors return
            // before expansion.
            var spec = contract.Controls[name];
            bool hostApi = IsHost(spec.Type);
            var fill = new MarkupNode { Type = hostApi ? HostControl : spec.Type, Name = name };

            // The skeleton's hole defaults are the catalogue's visual recipe for this slot; the
            // contract's per-control properties land on top. On a host fill only the defaults a
            // PageHost actually has are carried over.
            foreach (var (property, value) in node.Defaults)
                if (!hostApi || SkeletonImporter.PropertyGap(typeof(PageHost), property) == null)
                    fill.Properties[property] = value;
            // Contract properties go on after the hole defaults, so on the same key the contract's
            // value wins.
            foreach (var (property, value) in spec.Properties) fill.Properties[property] = value;

            // A fill may itself carry structure (a button panel with buttons in it), so the
            // importer carries the hole's children through.
            foreach (var child in node.Children)
                foreach (var expandedChild in ExpandMany(child, skeleton, contract)) fill.Children.Add(expandedChild);

            yield return fill;
        }
    }

    /// <summary>
    /// The seat-to-middle sugar: a contract may write <c>"Host"</c> where the toolkit's middle
    /// browser is a <c>PageHost</c>. Both spellings name the host — the spelling is decided once.
    /// </summary>
    public static bool IsHost(string type)
        => string.Equals(type, HostFill, StringComparison.OrdinalIgnoreCase)
           || string.Equals(type, HostControl, StringComparison.OrdinalIgnoreCase);

    private static Type ResolveType(ControlRegistry registry, string typeName, string where, Action<string, string> error)
    {
        // An empty or null type name is its own error and is never sent to the registry.
        if (string.IsNullOrEmpty(typeName)) { error(where, "has no type"); return null; }
        var type = registry.Resolve(typeName);
        // A name that is registered but does not resolve raises no error here. It comes back null,
        // so callers skip its property checks.
        if (type == null && !registry.IsRegistered(typeName))
            error(where, $"type '{typeName}' is not in the toolkit");
        return type;
    }

    private static void CheckProperty(Type type, string name, string where, Action<string, string> error)
    {
        if (PropertyGap(type, name) is { } gap) error(where, gap);
    }

    /// <summary>
    /// Why this property is not settable on this control, as one line — or null if it is.
    /// Shared by the whole gate and by the pending check, which asks the opposite question:
    /// has a pending property landed yet.
    /// </summary>
    internal static string PropertyGap(Type type, string name)
    {
        // A dynamic type resolves its own names.
        if (typeof(Ixrito.Markup.IDynamicMarkupProperties).IsAssignableFrom(type)) return null;

        // Same member lookup the binder uses: a property the loader would reject must never
        // come out clean here.
        var property = type.GetProperty(name, System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        // Lookup ignores case, and the message names the property as the caller wrote it.
        if (property == null) return $"{type.Name} has no property '{name}'";
        // A property that exists but whose type PropertyValues cannot handle is still refused.
        if (!PropertyValues.IsSupported(property)) return $"{type.Name}.{property.Name} is not a markup property";
        return null;
    }

    /// <summary>
    /// A panel aligned one way with no definite size on the aligned axis (no bounds size, no
    /// autoSize, no percent unit) is silently not brought into the alignment — top of the slot,
    /// not the middle; flush, not inset. One line per such axis.
    /// </summary>
    internal static IEnumerable<string> UnsizedAlignment(Type type, IReadOnlyDictionary<string, JsonElement> properties)
    {
        var properties_ = properties;
        // Only string-valued entries are read; a number or boolean under these keys is treated as
        // absent.
        string Property(string key) => properties_.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static bool IsTrue(string key, IReadOnlyDictionary<string, JsonElement> a)
            => a.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.True;

        // Only panels and their subclasses are examined; any other control yields no lines.
        if (!typeof(Panel).IsAssignableFrom(type)) yield break;
        var bounds = properties.TryGetValue("bounds", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() : null;
        float[] definite = Array.Empty<float>();
        if (bounds is not null)
        {
            // minX,minY,width,height — only four numbers count as a definite bounds.
            var parts = bounds.Split(',');
            // Only four invariant-culture numbers count. "0,0,200,40" gives width 200 at index 2
            // and height 40 at index 3, while "0,0,200" leaves the size undefined.
            if (parts.Length == 4
                && parts.All(p => float.TryParse(p.Trim(), System.Globalization.NumberStyles.Float,
                                                 System.Globalization.CultureInfo.InvariantCulture, out _)))
                definite = parts.Select(p => float.Parse(p.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }
        // Only a JSON true counts; the string "true" does not.
        var auto = IsTrue("autoSize", properties);
        (string property, string phrase, int axis, string unit, string dimension)[] axes =
        {
            // The index into the bounds is the size on the aligned axis.
            ("verticalAlignment", "vertically", 3, "heightUnit", "height"),
            ("horizontalAlignment", "horizontally", 2, "widthUnit", "width"),
        };
        foreach (var (property, phrase, axis, unit, dimension) in axes)
        {
            var alignment = Property(property);
            // A size of zero is not definite. verticalAlignment "Center" with bounds "0,0,200,0"
            // still warns.
            if (alignment is null
                || alignment.Equals("Stretch", StringComparison.OrdinalIgnoreCase)
                || alignment.Equals("Start", StringComparison.OrdinalIgnoreCase)
                || auto || (definite.Length == 4 && definite[axis] > 0f)
                || string.Equals(Property(unit), "Percent", StringComparison.OrdinalIgnoreCase))
                continue;

            // Axis 3 is the vertical one, so a vertical alignment reports the mid-line and a
            // horizontal one the centre.
            yield return $"aligned {alignment} {phrase} but has no {dimension} — give it bounds with a {dimension}, or autoSize, or the alignment has nothing to place; its children will run from the slot's {(axis == 3 ? "mid-line" : "centre")} instead";
        }
    }
}

/// <summary>
/// One handoff checked against one skeleton: the expanded form when both are sound, and every
/// finding either side raised. <see cref="SkeletonImporter.Check"/> produces the same shape
/// against an empty handoff.
/// </summary>
public sealed class SkeletonImport
{
    public IReadOnlyList<ImportFinding> Findings { get; init; } = Array.Empty<ImportFinding>();

    /// <summary>The expanded skeleton, ready for <see cref="FormWriter.ToMarkup"/> and the runtime loader. Null when there are errors.</summary>
    public FormDocument Document { get; init; }

    /// <summary>
    /// Warnings and notes are excluded; they are read through Findings.
    /// </summary>
    public IEnumerable<ImportFinding> Errors => Findings.Where(f => f.Level == FindingLevel.Error);
    public bool Succeeded => Document is not null;
}
