using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Parties;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>The organisations in scope for this book, alphabetical.</summary>
    public async Task<IReadOnlyList<Organization>> OrganizationsAsync(CancellationToken ct = default)
        => (await _organizations
            .Find(Builders<OrganizationDocument>.Filter.Empty)
            .SortBy(o => o.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();
}
