using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// One charge at one equipment size — "20" at one price, "40" at another.
/// </summary>
public sealed class ScaleDocument
{
    /// <summary>
    /// Compared as text, so "20" and "20ft" are different sizes.
    /// </summary>
    [BsonElement("equipment")]
    public string Equipment { get; set; } = "";

    [BsonElement("amount")]
    public decimal Amount { get; set; }
}
