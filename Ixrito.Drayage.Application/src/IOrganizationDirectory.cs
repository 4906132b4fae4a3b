namespace Ixrito.Drayage.Application;

/// <summary>
/// Names organizations for a listing, without the listing taking on the whole party model to get them.
/// The directory has one row per organization however many roles it plays, so MSC as shipper and MSC as
/// steamship line is one name here too — the "who looks the same in both columns" half of the transition
/// note: the back-link search already answers it for a locked booking, this answers it for a free one.
/// </summary>
public interface IOrganizationDirectory
{
    /// <summary>
    /// The organizations with these ids. The batch the listings ask for rather than one lookup per row — the
    /// same shape the source's BL badge took when it stopped querying inside the repeater.
    /// </summary>
    Task<IReadOnlyList<OrganizationSummary>> ByIdsAsync(IReadOnlyList<string> ids, CancellationToken ct = default);

    /// <summary>Every organization in the directory — the lookup a container's booking picker searches. A shipper
    /// or a consignee is a booking's customer too, the same party the back-link search asks about.</summary>
    Task<IReadOnlyList<OrganizationSummary>> AllAsync(CancellationToken ct = default);

    /// <summary>Whether this organization has a credit profile at all. The list leads a credit-extended booking
    /// with this flag; it does not carry the ceiling and the balance across for every row, which is how a
    /// listing stops being a batch job.</summary>
    Task<bool> HasCreditProfileAsync(string organizationId, CancellationToken ct = default);
}
