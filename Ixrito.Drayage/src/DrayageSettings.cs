using Ixrito.Markup;
using Ixrito.Settings;

namespace Ixrito.Drayage;

/// <summary>
/// The drayage module's own settings, declared and contributed:
/// <see cref="DrayageContracts"/> declares the contract, and this class
/// transcribes it into the settings schema so a generic settings renderer draws
/// the drayage values. The posting ledger is read by
/// <see cref="SettingsPostingLedger"/> under its id from the store.
/// </summary>
public sealed class DrayageSettings : ISettingsContributor
{
    /// <summary>The posting-ledger setting.</summary>
    public const string PostingLedger = "drayage.postingLedger";

    /// <summary>The category the posting-ledger setting belongs to.</summary>
    public const string GeneralLedgerCategory = "General ledger";

    /// <summary>The per-diem charge code setting (Settings › Automatic charges • Drayage).</summary>
    public const string PerDiemChargeCode = "drayage.auto.perDiem.chargeCodeId";

    /// <summary>The warn-before-last-free-day setting (Settings › Defaults).</summary>
    public const string WarnBeforeLfdDays = "drayage.defaults.warnBeforeLfdDays";

    public string Module => "drayage";

    /// <summary>The settings contract — the single definition the schema draws from.</summary>
    public static RecordFormContract Contract => DrayageContracts.Form("drayage.settings.json");

    /// <summary>The contract lines the surface does not yet draw: the form's own shortfalls, then the settings surface's.</summary>
    public static IReadOnlyList<string> NotDrawn =>
    [
        .. DrayageContracts.FormNotDrawn(Contract),
        "Each section's note — the Settings schema has no category note (AB#3522)",
        "Automatic charges › every charge code, Defaults › Home yard and Default terminal: options read from IChargeCodeDirectory, YARDS and TERMINALS — the schema's options are a fixed list, so each holds a typed id meanwhile (AB#3522)",
        "Order within a section: the surface orders a category's rows by id, not the contract's order (AB#3522)",
        "Row captions, the page header and the footer sentence: rows are headed by their id (AB#3470, the toolkit half of AB#3445)",
        "Defaults › Warn before last free day: the unit 'days' beside the box (AB#3522)",
    ];

    public void Contribute(SettingsSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        foreach (var definition in Definitions()) schema.Register(definition);
    }

    /// <summary>
    /// Every setting, defined from the contract's sections and their fields.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> Definitions()
    {
        var all = new List<SettingDefinition>();
        // Flattens every tab's sections and then each section's fields, in contract order. Each
        // field becomes one definition under its section's label.
        all.AddRange(Contract.Tabs.SelectMany(t => t.Sections)
            .SelectMany(section => section.Fields.Select(
                field => Define(section.Label, field))));
        return all;
    }

    private static SettingDefinition Define(string section, RecordFormField field)
    {
        // A field with no key gets one built from its section and label, e.g. section "Automatic
        // charges" and label "Per diem" give "drayage.automaticCharges.perDiem". Two fields that
        // slug alike get the same id.
        var id = (field.Key ?? "drayage." + Slug(section) + "." + Slug(field.Label));
        var description = field.Hint ?? field.Label;
        // A read-only field shows its derivation's quoted literal. When the derivation is absent,
        // the default is empty text.
        if (field.Control == "ReadOnly")
            return new SettingDefinition
            {
                Id = id,
                Kind = SettingKind.Text,
                Default = Quoted(field.Derive) ?? "",
                ReadOnly = true,
                Category = section,
                Description = field.Label,
                Label = field.Label,
                Scope = SettingScope.General,
            };
        var options = field.Options?.Literal;
        // An empty options list falls through to the later branches. When no default is given, the
        // first option is the default.
        if (options is { Count: > 0 })
            return new SettingDefinition
            {
                Id = id,
                Kind = SettingKind.Enum,
                EnumValues = options,
                Default = field.Default ?? options[0],
                Category = section,
                Description = description,
                Label = field.Label,
                Scope = SettingScope.General,
            };
        if (field.Format == "integer")
        {
            // An explicit default wins over the placeholder. Text that does not parse as an
            // integer, or no text at all, gives 0.
            var placeholder = field.Default ?? field.Placeholder;
            return new SettingDefinition
            {
                Id = id,
                Kind = SettingKind.Number,
                Default = int.TryParse(placeholder, out var n) ? n : 0,
                Category = section,
                Description = description,
                Label = field.Label,
                Scope = SettingScope.General,
            };
        }
        return new SettingDefinition
        {
            Id = id,
            Kind = SettingKind.Text,
            Default = field.Default ?? (field.Options is null ? field.Placeholder : null) ?? "",
            Category = section,
            Description = description,
            Label = field.Label,
            Scope = SettingScope.General,
        };
    }

    /// <summary>A derivation's single-quoted scalar — the quote is how the expression marks a literal off from a field.</summary>
    private static string? Quoted(string? derive)
    {
        if (derive is null) return null;
        var open = derive.IndexOf('\'');
        // The closing quote is searched for only after the opening one. With a single quote, close
        // is -1 and the check below fails.
        var close = open < 0 ? -1 : derive.IndexOf('\'', open + 1);
        // Given "x = 'Net 30'" this returns "Net 30". An expression with no complete quoted pair
        // is returned whole.
        return close > open ? derive[(open + 1)..close] : derive;
    }

    /// <summary>A field key for a field that carried none: the section's and the field's words, lower-cased and run together.</summary>
    private static string Slug(string label) =>
        string.Concat(label
            .Split([' ', '-', '·'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string([.. w.Where(char.IsLetterOrDigit)]))
            .Where(w => w.Length > 0)
            .Select((w, i) => i == 0
                ? w.ToLowerInvariant()
                : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
}
