
/*
 * Holds a driver form's fields, mostly strings that default to empty, and a save result whose
 * success depends only on whether a driver came back.
 */
namespace Ixrito.Drayage.Application;

// The driver administration view model and the save request.
public sealed record DriverDraft(string OrganizationId, string NewOrganizationName,
    string First = "", string Last = "", string TradingName = "",
    string Cdl = "", string Twic = "", string Endorsements = "",
    string DomicileLocode = "", string TripsPerDay = "", bool Subcontracted = false,
    string Settlement = "", string Insurer = "", DateOnly? InsuranceExpiry = null,
    string ContactId = "", bool IsNew = true);

public sealed record DriverSaved(DrayageDriver? Driver, string? Refusal = null,
    string? CreatedOrganizationId = null)
{
    /// <summary>
    /// Stored ignores Refusal: it is true whenever Driver is non-null, even if a refusal text is
    /// also set.
    /// </summary>
    public bool Stored => Driver is not null;
}
