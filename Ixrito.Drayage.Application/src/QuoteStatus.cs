namespace Ixrito.Drayage.Application;

// A quote's status (QT-1): an offer to a customer, recorded before anything is dispatched.
// Converted is reached only by booking creation.
public enum QuoteStatus
{
    /// <summary>
    /// The enum's numeric order is not used in the shown code; the Transitions table alone sets
    /// which moves are allowed.
    /// </summary>
    Draft,
    Sent,
    Accepted,
    Expired,
    Converted
}
