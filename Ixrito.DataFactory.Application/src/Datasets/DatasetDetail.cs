namespace Ixrito.DataFactory.Application.Datasets;

/// <summary>
/// Metadata of one dataset: where it comes from, its format and location, size, last write,
/// the flows it is used in, its schema and a note on schema drift.
/// </summary>
public sealed record DatasetDetail(
    string Id,
    string Source,
    string Format,
    string Path,
    long Rows,
    DateTimeOffset? LastWrite,
    IReadOnlyList<string> UsedIn,
    IReadOnlyList<SchemaField> Schema,
    string DriftNote);
