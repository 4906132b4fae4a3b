namespace Ixrito.Drayage.Application;

/// <summary>One relationship line on a Place's record: the role it fills, the
/// identifier of the organization on the far side, and optionally the
/// identifier of a contact.</summary>
public sealed record RecordParty(string Role, string OrganizationId, string ContactId = "")
{
}
