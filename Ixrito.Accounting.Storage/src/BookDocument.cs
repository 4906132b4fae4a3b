/*
 * Holds the book's settings as one record and offers two domain views of it: ToSettings for the
 * full settings, and ToProfile for just the name and whether a chart exists.
 */
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The book's own settings, stored once under a fixed id.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class BookDocument
{
    public const string TheBook = "book";

    [BsonId]
    public string Id { get; set; } = TheBook;

    public string Name { get; set; } = "";

    public string Currency { get; set; } = "USD";

    public string FiscalYearStart { get; set; } = "1 January";

    public string Country { get; set; } = "";

    public DateTime CreatedOn { get; set; }

    public bool HasChart { get; set; }

    /// <summary>
    /// DateOnly.FromDateTime keeps only the calendar date, so any time of day stored in CreatedOn
    /// is dropped.
    /// </summary>
    public BookSettings ToSettings() => new(Name, Currency, FiscalYearStart, Country, DateOnly.FromDateTime(CreatedOn));

    public BookProfile ToProfile() => new(Name, HasChart);
}
