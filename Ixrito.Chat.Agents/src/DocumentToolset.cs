/*
 * Holds a list of named byte documents, copied once at construction, and offers two tools over
 * that copy. One tool lists names and sizes. The other returns a document's text only when its
 * bytes decode as UTF-8 and re-encode unchanged.
 */
using System.Text;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Read-only document-store tools over a snapshot of the solution's documents,
/// captured before the turn.
/// </summary>
public sealed class DocumentToolset
{
    private readonly IReadOnlyList<(string Name, byte[] Content)> _documents;

    public DocumentToolset(IEnumerable<(string Name, byte[] Content)> documents)
    {
        _documents = documents.ToList();
    }

    public IReadOnlyList<AgentTool> Tools =>
    [
        new("list_documents", "Lists the documents attached to this project.",
            (Func<string>)(() => _documents.Count == 0
                ? "The project has no documents."
                : string.Join("\n", _documents.Select(d => $"{d.Name}  ({d.Content.Length} bytes)")))),
        new("read_document", "Reads an attached project document by name.",
            (Func<string, string>)(name => ReadDocument(name))),
    ];

    internal string ReadDocument(string name)
    {
        // Names match case-insensitively, and the first match wins when two names differ only by
        // case.
        var match = _documents.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // With no match, FirstOrDefault returns the default tuple, whose Name is null.
        if (match.Name is null)
            return $"ERROR: no document named '{name}'. Call list_documents to see what exists.";
        // Only content that round-trips through UTF-8 is handed over as text.
        var text = Encoding.UTF8.GetString(match.Content);
        // Invalid UTF-8 bytes decode to replacement characters that re-encode differently, so the
        // comparison fails and the binary message is returned.
        return Encoding.UTF8.GetBytes(text).SequenceEqual(match.Content)
            ? text
            : $"'{match.Name}' is a binary document ({match.Content.Length} bytes) — it cannot be read as text.";
    }
}
