namespace Ixrito.Accounting.Application.Documents;

/// <summary>A committed pay run's number, or the reason nothing was paid.</summary>
public sealed record PayRunOutcome(string? Number, string? Refusal);

/// <summary>How an invoice's delivery went: accepted with the transport's id, or refused with why.</summary>
public sealed record DeliveryOutcome(bool Accepted, string Detail)
{
    public static DeliveryOutcome Refused(string why) => new(false, why);

    public static DeliveryOutcome Sent(string id) => new(true, id);
}
