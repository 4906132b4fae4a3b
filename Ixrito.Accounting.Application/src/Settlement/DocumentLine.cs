namespace Ixrito.Accounting.Application.Settlement;

/// <summary>One numbered line of a commercial document — an invoice or a bill —
/// the work or goods it charges for and the price they are charged at.</summary>
/// <remarks>
/// The amount is not a stored field. It is <see cref="Quantity"/> ×
/// <see cref="UnitPrice"/>, computed — so an edited quantity or price can never
/// leave the total out of step with its own lines.
/// </remarks>
public sealed record DocumentLine(string Id, string Description, decimal Quantity, decimal UnitPrice)
{
    /// <summary>The line total — quantity times unit price.</summary>
    public decimal Amount
    {
        // Recomputed on every read: 2.5 units at 40.00 give 100.000, since decimal multiplication
        // keeps both factors' scale. A product beyond decimal's range throws OverflowException.
        get { return Quantity * UnitPrice;}
    }

    /// <summary>The charge code this line applied, or null for a free-typed line.</summary>
    public string? ChargeCodeId { get; init;}

    /// <summary>The account the line posts to when the document is approved.</summary>
    public string AccountCode { get; init; }
}
