/*
 * Holds the result of saving a contact: Of sets only the saved detail and Refused sets only the
 * reason, leaving the other null.
 */
namespace Ixrito.Accounting.Application.Documents;

public sealed record ContactOutcome(Ixrito.Accounting.Application.Parties.ContactDetail? Saved, string? Refusal)
{
    public static ContactOutcome Of(Ixrito.Accounting.Application.Parties.ContactDetail saved) => new(saved, null);
    public static ContactOutcome Refused(string why) => new(null, why);
}
