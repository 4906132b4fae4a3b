using System.Reflection;
using System.Text.Json;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The charge codes a fresh ledger comes with, embedded beside <see cref="StarterLedgers"/>
/// because without <em>some</em> to start from every panel shows an empty list and an
/// administrator has to invent the defaults alone.
///
/// <para>
/// An embedded package because they are data that has to travel with the binary — a NuGet
/// carries no loose files worth relying on at a measured path. Each set belongs to one
/// template; a further set is added by putting a <c>StarterChargeCodes.*.json</c> in the
/// folder, the same way the chart is extended — the loader takes every one it finds.
/// </para>
/// </summary>
public static class StarterSeed
{
    private sealed record Set(string TemplateId, List<ChargeCodeDocument> ChargeCodes);
    /// <summary>
    /// Lazily filled on first read without locking, as in StarterLedgers.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<ChargeCodeDocument>>? _codes;

    /// <summary>The shipped charge codes, indexed by the template they belong to.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<ChargeCodeDocument>> ChargeCodes => _codes ??= Load();

    private static Dictionary<string, IReadOnlyList<ChargeCodeDocument>> Load()
    {
        var asm = Assembly.GetExecutingAssembly();
        var found = new Dictionary<string, IReadOnlyList<ChargeCodeDocument>>();
        // Matched by substring and a case-sensitive .json suffix, so any resource name containing
        // StarterChargeCodes is taken.
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.Contains("StarterChargeCodes") && n.EndsWith(".json")))
        {
            using var stream = asm.GetManifestResourceStream(name)!;
            // A document that does not parse is a build defect, not a runtime condition — the
            // same choice <see cref="StarterLedgers"/> makes for the chart.
            var set = JsonSerializer.Deserialize<Set>(stream)
                ?? throw new InvalidOperationException($"Embedded charge codes '{name}' parsed to null.");
            // Two sets naming the same template: the one read later replaces the earlier, with no
            // error.
            found[set.TemplateId] = set.ChargeCodes;
        }
        return found;
    }

    /// <summary>The charge codes the chosen template starts the ledger off with — empty for one shipping none.</summary>
    public static IReadOnlyList<ChargeCodeDocument> ChargeCodesFor(string templateId) =>
        ChargeCodes.TryGetValue(templateId, out var codes) ? codes : Array.Empty<ChargeCodeDocument>();

    /// <summary>
    /// The starter codes worth seeding into a ledger: those whose income account, and expense
    /// account when one is named, exist among the given account codes. A code is seeded or
    /// not whole, since a code that would not post is worse than none at all. Pure, so that
    /// exactly what the startup will do is pinned without a store to run it against.
    /// </summary>
    public static IReadOnlyList<ChargeCodeDocument> CodesToSeed(
        IReadOnlyList<ChargeCodeDocument> starter, IReadOnlySet<string> accountCodes) =>
        starter.Where(c =>
            accountCodes.Contains(c.IncomeAccount)
            && (c.ExpenseAccount.Length == 0 || accountCodes.Contains(c.ExpenseAccount))).ToList();
}
