using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrito.Chat.Storage;

/// <summary>
/// The user's preferences as one portable JSON document - the same shape the spark's
/// own settings file uses (its web/chat-settings.js) so the two are not two different
/// formats. A plain rendering of <see cref="ChatSettingsData"/>, never shaped for the
/// page that happens to show it.
/// </summary>
/// <remarks>
/// The document exports the same groups, keys and values as the spark's own
/// <c>web/chat-settings.js</c>, so the two stay interchangeable. A write refuses to leave
/// a person with less than they had: every key it does not map back to a setting is kept
/// exactly as found and says so.
/// </remarks>
public static class SettingsDocument
{
    /// <summary>
    /// Group and key in the JSON document and the property each one belongs to. This
    /// mapping is the whole contract: the writer walks it forwards and
    /// <see cref="Parse"/> walks it backwards. Properties that are not here are listed in
    /// <see cref="Excluded"/>.
    /// </summary>
    private static readonly (string group, (string key, string property)[] keys)[] Map =
    {
        ("appearance", new[]
        {
            ("theme", nameof(ChatSettingsData.Theme)),
            ("fontScale", nameof(ChatSettingsData.FontScale)),
            ("lineHeight", nameof(ChatSettingsData.LineHeight)),
            ("paragraphSpacing", nameof(ChatSettingsData.ParagraphSpacing)),
            ("listItemSpacing", nameof(ChatSettingsData.ListItemSpacing)),
            ("messageSpacing", nameof(ChatSettingsData.MessageSpacing)),
            ("readingWidth", nameof(ChatSettingsData.ReadingWidth)),
            ("expandActivityWhileRunning", nameof(ChatSettingsData.ExpandActivityWhileRunning)),
            ("reduceMotion", nameof(ChatSettingsData.ReduceMotion)),
            ("railExpanded", nameof(ChatSettingsData.RailExpanded)),
        }),
        ("composer", new[]
        {
            ("sendKey", nameof(ChatSettingsData.ComposerSendKey)),
            ("maxLines", nameof(ChatSettingsData.ComposerMaxLines)),
            ("placeholder", nameof(ChatSettingsData.ComposerPlaceholder)),
            ("restoreDraftOnReopen", nameof(ChatSettingsData.RestoreDraftOnReopen)),
            ("parkDraftOnStagedRestore", nameof(ChatSettingsData.ParkDraftOnStagedRestore)),
            ("showStage", nameof(ChatSettingsData.ShowStageButton)),
            ("showAttach", nameof(ChatSettingsData.ShowAttachButton)),
            ("showLinkFolders", nameof(ChatSettingsData.ShowLinkFoldersButton)),
            ("showModelChip", nameof(ChatSettingsData.ShowModelChip)),
            ("showDictate", nameof(ChatSettingsData.ShowDictateButton)),
            ("sendDictationImmediately", nameof(ChatSettingsData.SendDictationImmediately)),
            ("openDrawerOnSlash", nameof(ChatSettingsData.OpenDrawerOnSlash)),
            ("visibleSlashCommands", nameof(ChatSettingsData.VisibleSlashCommands)),
        }),
        ("agents", new[]
        {
            ("defaultMode", nameof(ChatSettingsData.DefaultInteractionMode)),
            ("autoApproveReadOnly", nameof(ChatSettingsData.AutoApproveReadOnly)),
            ("rememberApprovals", nameof(ChatSettingsData.RememberApprovals)),
            ("maxToolCalls", nameof(ChatSettingsData.MaxToolCalls)),
            ("toolTimeoutSeconds", nameof(ChatSettingsData.ToolTimeoutSeconds)),
            ("grants", nameof(ChatSettingsData.EnabledToolGrants)),
        }),
        ("data", new[]
        {
            ("grounding", nameof(ChatSettingsData.GroundingEnabled)),
            ("syncToSpark", nameof(ChatSettingsData.SyncToSpark)),
            ("keepSessionDays", nameof(ChatSettingsData.KeepSessionDays)),
            ("attachmentCacheMb", nameof(ChatSettingsData.AttachmentCacheMb)),
            ("historyBudgetChars", nameof(ChatSettingsData.HistoryBudgetChars)),
            ("defaultModel", nameof(ChatSettingsData.DefaultModel)),
            ("systemPrompt", nameof(ChatSettingsData.SystemPrompt)),
        }),
        ("advanced", new[]
        {
            ("logRawTraffic", nameof(ChatSettingsData.LogRawTraffic)),
            ("keepStreamTimings", nameof(ChatSettingsData.KeepStreamTimings)),
            ("logLevel", nameof(ChatSettingsData.LogLevel)),
            ("keepLogsDays", nameof(ChatSettingsData.KeepLogsDays)),
            ("requestTimeoutSeconds", nameof(ChatSettingsData.RequestTimeoutSeconds)),
            ("serverProbeSeconds", nameof(ChatSettingsData.ServerProbeSeconds)),
            ("trustPinnedSparkCertificate", nameof(ChatSettingsData.TrustPinnedSparkCertificate)),
            ("experimentSplitView", nameof(ChatSettingsData.ExperimentSplitView)),
            ("experimentInlineFormRendering", nameof(ChatSettingsData.ExperimentInlineFormRendering)),
            ("experimentVoiceInput", nameof(ChatSettingsData.ExperimentVoiceInput)),
        }),
    };

    /// <summary>
    /// Written as the document's "$schema" value on every export; Parse counts "$schema" as handled
    /// and never compares it against this id.
    /// </summary>
    public const string SchemaId = "ixrito://schemas/chat-settings/1";

    /// <summary>
    /// Holds the name of the UnaccountedProperties method as text; nothing shown here reads it.
    /// </summary>
    internal const string EveryPropertyIsAccountedFor = "UnaccountedProperties";

    /// <summary>
    /// Every property this class writes or reads. A setting that is not here - and not in
    /// <see cref="Excluded"/> - could be added and never written to the document.
    /// </summary>
    public static IEnumerable<string> MappedProperties => Map.SelectMany(group => group.keys).Select(k => k.property);

    /// <summary>
    /// Every property the codec neither writes nor reads: bookkeeping that a
    /// migrated file must not carry between two machines.
    /// </summary>
    public static IEnumerable<string> ExcludedProperties => Excluded;

    /// <summary>
    /// The accounts and which one is current, which live in their own store, and the
    /// file's own bookkeeping.
    /// </summary>
    private static readonly string[] Excluded =
    {
        nameof(ChatSettingsData.Accounts),
        nameof(ChatSettingsData.ActiveAccountId),
        nameof(ChatSettingsData.UpdatedUtc),
        nameof(ChatSettingsData.LastOpenedAt),
    };

    /// <summary>
    /// Indented output, so the document is readable and diffable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// <paramref name="preserved"/> is the object <see cref="Parse"/> handed back for a
    /// previous read of this installation: its keys go out again unless this build now
    /// knows them. That is what keeps "Import" from also being "a newer build's
    /// settings, silently emptied".
    /// </summary>
    public static string ToJson(ChatSettingsData settings, JsonObject? preserved = null)
    {
        // "$schema" and "scope" go first so they lead the file; a preserved "scope" later
        // overwrites this "user" value in place.
        var root = new JsonObject { ["$schema"] = SchemaId, ["scope"] = "user" };
        foreach (var (group, keys) in Map)
        {
            var section = new JsonObject();
            foreach (var (key, property) in keys)
            {
                // The null-forgiving GetProperty is sound only while every name in Map is a public
                // property of ChatSettingsData, which nameof keeps true at compile time.
                var value = typeof(ChatSettingsData).GetProperty(property)!.GetValue(settings);
                // A null value is written as an explicit JSON null so the key still appears in the
                // document.
                section[key] = value is null ? null : JsonSerializer.SerializeToNode(value);
            }

            // Preserved keys are applied after the known ones, so if preserved ever names a key
            // this build also maps, the preserved value wins.
            if (preserved?[group] is JsonObject previous)
            {
                foreach (var pair in previous)
                {
                    // Keys a newer build understood go back untouched.
                    section[pair.Key] = pair.Value?.DeepClone();
                }
            }

            root[group] = section;
        }

        // Without a preserved object, only the mapped groups and the two header keys are written.
        if (preserved is not null)
        {
            // The same rule one level up: a group written by a newer build - this
            // build has no such section - is not a group this build should delete.
            var known = Map.Select(m => m.group).ToHashSet(StringComparer.Ordinal);
            foreach (var pair in preserved)
            {
                // A preserved "scope" is not a known group, so it replaces the "user" written
                // above.
                if (!known.Contains(pair.Key))
                {
                    root[pair.Key] = pair.Value?.DeepClone();
                }
            }
        }

        return root.ToJsonString(Options);
    }

    /// <summary>
    /// Reads a document into settings, starting from <paramref name="baseline"/> (so
    /// a document written by an older or newer build loses nothing it did not name) and
    /// reporting - never throwing on - anything the user should see.
    /// </summary>
    public static SettingsParse Parse(string json, ChatSettingsData baseline, out JsonObject preserved)
    {
        // Assigned before any early return, so the out value is an empty object, never null, even
        // when the document is rejected.
        preserved = new JsonObject();
        var problems = new List<SettingsProblem>();

        JsonNode? node;
        try
        {
            // Comments and trailing commas are accepted because the file may have been edited by
            // hand.
            node = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException ex)
        {
            // The 1-based position is the one number that puts a person in the right
            // place in a file they did not write.
            return new SettingsParse(null, new[] { new SettingsProblem((int)(ex.LineNumber ?? 0) + 1, ex.Message, true) });
        }

        // A JSON null document, an array or a bare value is rejected here as well.
        if (node is not JsonObject obj)
        {
            return new SettingsParse(null, new[] { new SettingsProblem(1, "The settings document must be a JSON object.", true) });
        }

        // A JsonObject only complains about a repeated key once it is enumerated, so
        // every object is walked here first. Keys never repeat in a document this app
        // writes, so a repeat is a hand edit and is worth saying aloud.
        try
        {
            // The empty loops are deliberate: enumeration alone forces the duplicate-key check.
            // Only the root and its direct object sections are walked, so a repeat deeper down is
            // not caught here.
            foreach (var pair in obj)
            {
            }
            foreach (var section in obj.Select(pair => pair.Value).OfType<JsonObject>())
            {
                foreach (var pair in section)
                {
                }
            }
        }
        catch (ArgumentException ex)
        {
            return new SettingsParse(null, new[] { new SettingsProblem(0, "The document has a duplicate key. " + ex.Message, true) });
        }

        // Every With call returns a new copy, so the baseline the caller passed in is never
        // changed.
        var settings = baseline;
        // "scope" is left out of this set on purpose, so it falls through to the loop that handles
        // unknown root keys.
        var handled = new HashSet<string>(StringComparer.Ordinal) { "$schema" };
        foreach (var (group, keys) in Map)
        {
            handled.Add(group);
            // A missing group, or one that is not an object, leaves every setting in it at its
            // baseline value.
            if (obj[group] is not JsonObject section)
            {
                if (obj.ContainsKey(group))
                {
                    problems.Add(new SettingsProblem(0, $"\"{group}\" should be an object.", true));
                }
                continue;
            }

            var knownKeys = new HashSet<string>(keys.Select(k => k.key), StringComparer.Ordinal);
            foreach (var (key, property) in keys)
            {
                // An absent key keeps the baseline value. An explicit null is handled separately
                // below.
                if (!section.ContainsKey(key))
                {
                    continue;
                }

                var info = typeof(ChatSettingsData).GetProperty(property)!;
                var node2 = section[key];
                if (node2 is null)
                {
                    // Nullable properties take null; everything else cannot, and is
                    // reported rather than quietly meaning "off".
                    if (Nullable.GetUnderlyingType(info.PropertyType) is null && info.PropertyType.IsValueType)
                    {
                        problems.Add(new SettingsProblem(0, $"\"{group}.{key}\" cannot be null.", true));
                        continue;
                    }
                    settings = With(settings, info, null);
                    continue;
                }

                try
                {
                    // A failed read reports a problem and keeps the baseline value, so one bad key
                    // never blocks the others.
                    var value = node2.Deserialize(info.PropertyType, Options);
                    // JSON numbers cannot be NaN or infinity, but without this check a non-finite
                    // float could still be stored.
                    if (value is float fValue && !float.IsFinite(fValue) || value is double dValue && !double.IsFinite(dValue))
                    {
                        problems.Add(new SettingsProblem(0, $"\"{group}.{key}\" is not a finite number.", true));
                        continue;
                    }
                    settings = With(settings, info, value);
                }
                catch (JsonException)
                {
                    problems.Add(new SettingsProblem(0, $"\"{group}.{key}\" is not a valid {Friendly(info.PropertyType)}.", true));
                }
            }

            // Anything this build does not understand is kept. A whole section goes
            // back out, key for key, whether or not its known keys parsed.
            var preservedGroup = new JsonObject();
            // Unknown keys are kept even when the group's known keys failed to parse.
            foreach (var pair in section)
            {
                if (!knownKeys.Contains(pair.Key))
                {
                    preservedGroup[pair.Key] = pair.Value?.DeepClone();
                    problems.Add(new SettingsProblem(0,
                        $"\"{group}.{pair.Key}\" is not a setting this build knows. It is kept, not discarded.", false));
                }
            }

            if (preservedGroup.Count > 0)
            {
                preserved[group] = preservedGroup;
            }
        }

        // Any root key that is not "$schema" or a mapped group is kept, so it can be written back
        // out on the next ToJson.
        foreach (var pair in obj)
        {
            if (!handled.Contains(pair.Key))
            {
                preserved[pair.Key] = pair.Value?.DeepClone();
                if (pair.Key == "scope")
                {
                    // The file's own word is never acted on here and is said so - not
                    // reported as a section this build fails to know about.
                    var scope = pair.Value is JsonValue scopeValue && scopeValue.TryGetValue<string>(out var text) ? text : null;
                    // A missing scope, a non-string scope and "user" are all kept without a
                    // report.
                    if (scope is not null && scope != "user")
                    {
                        problems.Add(new SettingsProblem(0,
                            $"\"scope\" is kept as \"{scope}\", but this build does not act on it.", false));
                    }
                }
                else
                {
                    problems.Add(new SettingsProblem(0,
                        $"\"{pair.Key}\" is not a section this build knows. It is kept, not discarded.", false));
                }
            }
        }

        // A document with only problems still returns settings, namely the baseline. Settings is
        // null only for a fatal reject.
        return new SettingsParse(settings, problems);
    }

    /// <summary>A copy of settings with one property replaced; every other property
    /// carries over exactly.</summary>
    private static ChatSettingsData With(ChatSettingsData settings, PropertyInfo property, object? value)
    {
        // <Clone>$ is the compiler's clone method for the record, reached by reflection
        // because the property is only known at run time.
        var copy = (ChatSettingsData)typeof(ChatSettingsData).GetMethod("<Clone>$")!.Invoke(settings, null)!;
        // SetValue throws if the property has no public setter; the mapped properties are assumed
        // to have one.
        property.SetValue(copy, value);
        return copy;
    }

    private static string Friendly(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            return Friendly(underlying);
        }

        if (type == typeof(bool))
        {
            return "true or false";
        }
        if (type == typeof(int))
        {
            return "whole number";
        }
        if (type == typeof(float) || type == typeof(double))
        {
            return "number";
        }
        if (type == typeof(string))
        {
            return "string";
        }

        // A string is checked before IEnumerable because string also implements IEnumerable.
        return typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? "list" : type.Name;
    }
    /// <summary>
    /// ChatSettingsData properties the codec neither maps nor excludes. Empty on a
    /// correct build.
    /// </summary>
    public static IReadOnlyList<string> UnaccountedProperties()
    {
        // Compared by exact name, so a property whose name differs only by case still counts as
        // unaccounted.
        var accounted = MappedProperties.Concat(Excluded).ToHashSet(StringComparer.Ordinal);
        var unaccounted = new List<string>();
        unaccounted.AddRange(typeof(ChatSettingsData).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => p.Name)
            .Where(n => !accounted.Contains(n)));
        return unaccounted.AsReadOnly();
    }
}
