using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Accounting.Storage;

/// <summary>An account, stored as its own document keyed by its code.</summary>
[BsonIgnoreExtraElements]
public sealed class AccountDocument
{
    /// <summary>
    /// The code is the _id, so no two accounts can share a code.
    /// </summary>
    [BsonId]
    public string Code { get; set; } = "";

    public string Name { get; set; } = "";

    public string Kind { get; set; } = "Asset";

    /// <summary>Kept as text: a double round-trip would leave fractions no one wrote.</summary>
    public string Balance { get; set; } = "0";

    public string? ParentCode { get; set; }

    public int EntryCount { get; set; }

    public bool IsArchived { get; set; }

    /// <summary>
    /// Unreadable balance text reads as 0 rather than failing the load.
    /// </summary>
    public Account ToDomain() => new(Code, Name, Enum.Parse<AccountKind>(Kind), ParentCode, Money.Parse(Balance), EntryCount, IsArchived);

    public static AccountDocument From(Account a) => new()
    {
        Code = a.Code,
        Name = a.Name,
        Kind = a.Kind.ToString(),
        ParentCode = a.ParentCode,
        Balance = Money.Write(a.Balance),
        EntryCount = a.EntryCount,
        IsArchived = a.IsArchived
    };
}
