using System;
using System.Collections.Generic;

using Ixrito.Settings;

namespace Ixrito.Administration;

/// <summary>The settings this module contributes — the platform it administers, the edition that platform says it is, and how often the open section reads the platform again.</summary>
public sealed class AdministrationSettings : ISettingsContributor
{
    /// <summary>The module name every key carries as its prefix.</summary>
    public string Module => "administration";

    /// <summary>
    /// Category groups the three settings in the host's Settings surface. Every key below starts
    /// with the Module prefix "administration.".
    /// </summary>
    public const string Category = "Administration";
    public const string PlatformUrl = "administration.platformUrl";
    public const string Edition = "administration.edition";
    public const string RefreshCadence = "administration.refreshCadence";

    /// <summary>What a cadence control may be set to.</summary>
    public static readonly IReadOnlyList<string> Cadences = ["Every 5 minutes", "Manual", "Every minute", "Every 15 minutes"];

    /// <summary>
    /// Registers three settings. Platform URL and Edition are scoped to the device, and Refresh is
    /// scoped to the user.
    /// </summary>
    public void Contribute(SettingsSchema schema)
    {
        // A null schema throws before anything is registered, so a partial set is never
        // contributed.
        ArgumentNullException.ThrowIfNull(schema);
        // The edition stays with the platform's answer: Administration is always the same app, and what it is pointed at is what makes it factory or customer.
        schema.Register(new SettingDefinition
        {
            Id = PlatformUrl, Kind = SettingKind.Text, Label = "Platform URL", Default = "", Category = Category, Scope = SettingScope.Device,
            Description = "The Ixrito platform this install is administered through. https only. Settings stays reachable when the platform does not answer, so this can be corrected without it.",
        });
        // The answer the platform's own /health gave, read-only: there is no setting that asserts an edition the platform has not reported.
        schema.Register(new SettingDefinition
        {
            Id = Edition, Kind = SettingKind.Text, Label = "Edition", Default = "Read from the platform", Category = Category, Scope = SettingScope.Device, ReadOnly = true,
            Description = "Whether this install is the factory or a customer, as the platform's /health reports it. There is no choice to make: no answer is no edition.",
        });
        // Fixed intervals and Manual only, SettingKind.Enum with EnumValues for the choices.
        schema.Register(new SettingDefinition
        {
            Id = RefreshCadence, Kind = SettingKind.Enum, Label = "Refresh", EnumValues = Cadences, Default = Cadences[0], Category = Category, Scope = SettingScope.User,
            Description = "How often the open section reads the platform again.",
        });
    }
}
