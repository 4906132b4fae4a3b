using System;
using System.Collections.Generic;
using System.Linq;

using Ixrito.Administration.Shared;

using static Ixrito.Administration.AdministrationShell;

namespace Ixrito.Administration;

/// <summary>
///     The sections the current platform cannot answer, each with its own note on what waits — a placeholder page, never an empty grid, and never a guess.
///     Every note either says the platform API has no endpoint yet, or that the list and record form are waited on while the platform already serves the data.
/// </summary>
internal static class AdministrationStubs
{
    /// <summary>The overview's named limit, carried as code rather than a message box.</summary>
    internal const string OverviewNote =
        "Whether the platform is reachable and which edition it runs, environments Ready, every module's faults and last boot, key adoption, enforcement and Graph consent, each tile saying how it fails. Waiting on a health provider bound through Monitor's adapter, and the tiles themselves.";

    /// <summary>
    /// These start with a space so they can be appended straight after a note's first sentence.
    /// </summary>
    private const string NoEndpoint = " The platform API has no endpoint for this yet.";
    private const string ServedNotBuilt = " Waiting on its list and record form; the platform already serves the data.";

    internal static UiElement StubFor(string destination)
    {
        // Destinations in Lists get the list page and all others get a plain stub. Both read Notes
        // by indexer, so the destination passed needs an entry there.
        if (AdministrationShell.Destinations.Lists.Contains(destination)) return new AdministrationListPage(destination, Notes[destination]);
        return new StubPage(destination, Notes[destination]);
    }

    /// <summary>
    /// Ordinal keys must match the Destinations constants character for character.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Notes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Agents"] =
            "The agents the hub runs, and who may use them. The platform API has no endpoint for this yet."
            + " Tool grants stay Chat's policy (agent-tool-policy); what Administration owns here is not decided.",
        ["Model endpoints"] = "The model endpoints agents call, and their keys." + NoEndpoint,
        ["Jobs"] =
            "Scheduled and running work across modules. The platform API has no endpoint for this yet."
            + " Data Factory's runs are that module's own; which jobs surface here is not decided.",
        ["Storage"] = "Each environment's databases, <environment>_<product>_<module>, and their size." + NoEndpoint,
        ["Activity"] = "Who changed what, and when. The platform API has no endpoint for this yet. The platform keeps no audit trail to read.",
        ["Tenants"] =
            "The customers this factory serves: Entra-verified identity, key state, adoption. The platform API has no endpoint for this yet."
            + " /workspaces is factory-only and is not the tenant list.",
        ["Teams"] = "Teams, their roles and their environments, from /security/teams." + ServedNotBuilt,
        ["Business units"] = "The business-unit tree teams belong to, from /security/business-units." + ServedNotBuilt,
        ["Users"] =
            "People as Entra resolves them, read-only, with Invite. The platform API has no endpoint for this yet."
            + " There is no user list and no invite endpoint.",
        ["Assignments"] = "Which team holds which role in which environment, from /security/assignments." + ServedNotBuilt,
        ["API keys"] =
            "Service keys for the entity API, and channel keys: minted, rotated and revoked, each shown once."
            + " Waiting on its list and dialogs (AB#3221); /channel-keys serves channel keys, and service keys have no endpoint yet.",
        ["Settings"] =
            "Platform URL, edition and refresh, contributed to the host's one Settings surface (AdministrationSettings)."
            + " Waiting on the host to mount that surface behind this row.",
    };
}
