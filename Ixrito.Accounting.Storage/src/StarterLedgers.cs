using System.Reflection;
using System.Text.Json;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The ledgers an installation becomes ready to use from — embedded in the binary, because
/// they are <em>data</em> and a NuGet carries no loose files unless something puts them
/// there: a seed path measured from the running assembly is wrong the moment the package is
/// restored, so they travel inside it instead.
///
/// <para>
/// A further template is added by putting a document in the folder with an
/// <c>EmbeddedResource</c> line for it — this loader picks up whatever embedded documents it
/// finds, and the seeder matches them by id.
/// </para>
/// </summary>
public static class StarterLedgers
{
    /// <summary>
    /// Not synchronised: two first readers may each load and parse, and the later assignment wins
    /// with equal content.
    /// </summary>
    private static IReadOnlyList<SampleLedgerDocument>? _embedded;

    /// <summary>The templates this binary shipped with, parsed once.</summary>
    public static IReadOnlyList<SampleLedgerDocument> Embedded => _embedded ??= Load();

    private static List<SampleLedgerDocument> Load()
    {
        var asm = Assembly.GetExecutingAssembly();
        var found = new List<SampleLedgerDocument>();
        // Every resource whose name contains StarterLedgers and ends in .json is loaded; the match
        // is case-sensitive.
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.Contains("StarterLedgers") && n.EndsWith(".json")))
        {
            using var stream = asm.GetManifestResourceStream(name)!;
            // A template that does not parse is a build defect, not a runtime condition:
            // better a loud failure of ours than a null quietly reaching the seeder.
            found.Add(JsonSerializer.Deserialize<SampleLedgerDocument>(stream)
                ?? throw new InvalidOperationException($"Embedded template '{name}' parsed to null."));
        }
        return found;
    }

    /// <summary>
    /// What a panel gets to choose from: everything this binary shipped with, plus whatever an
    /// operator has stored, with the stored copy standing <em>in the embedded one's place</em>
    /// so a template edited in the database and a template known from the start meet in one list
    /// with one shape, ordered by name. A stored-only template stays in the list: a template
    /// chosen once must stay choosable, and dropping it because it left the binary would
    /// silently change what a setting means.
    /// </summary>
    public static IReadOnlyList<SampleLedgerDocument> Merge(IEnumerable<SampleLedgerDocument> stored)
    {
        // ToDictionary throws if two embedded templates share an id.
        var known = Embedded.ToDictionary(t => t.Id);
        foreach (var document in stored)
        {
            // A stored template whose id is not embedded is added, so it stays choosable.
            known[document.Id] = document;          // a stored copy takes the template's place
        }
        // Ties on name come out in dictionary order, not a defined one.
        return known.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>One template by id — the stored copy if there is one, otherwise the shipped one.</summary>
    public static SampleLedgerDocument? Resolve(string templateId, IEnumerable<SampleLedgerDocument> stored) =>
        stored.FirstOrDefault(t => t.Id == templateId) ?? Embedded.FirstOrDefault(t => t.Id == templateId);
}
