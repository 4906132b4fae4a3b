namespace Ixrito.Accounting.Application.Hosting;

/// <summary>Whether a screen actually opened. A refusal says why, in a sentence a clerk reads.</summary>
public sealed record NavigationOutcome
{
    /// <summary>
    /// The constructor is private so only Went and Refused build one; Refusal is null exactly when
    /// Navigated is true.
    /// </summary>
    private NavigationOutcome(bool navigated, string? refusal)
    {
        Navigated = navigated;
        Refusal = refusal;
    }

    public bool Navigated { get; }

    public string? Refusal { get; }

    public static NavigationOutcome Went() => new(true, null);

    public static NavigationOutcome Refused(string reason) => new(false, reason);
}
