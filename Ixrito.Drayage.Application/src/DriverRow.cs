namespace Ixrito.Drayage.Application;

/// <summary>
/// A driver's row on the desk — who is on the board, whether they have work.
/// </summary>
/// <param name="Driver">The driver.</param>
/// <param name="Organization">The company behind the driver. Null when not resolved.</param>
/// <param name="Domicile">The driver's home base.</param>
/// <param name="Trips">The driver's trips.</param>
/// <param name="MinutesLeft">Minutes left.</param>
/// <param name="Contact">The person behind the driver, if any.</param>
/// <param name="InsuranceLapsed">The certificate has lapsed.</param>
/// <param name="OffToday">Off for this calendar day.</param>
public sealed record DriverRow(
    DrayageDriver Driver,
    OrganizationSummary? Organization,
    string Domicile,
    IReadOnlyList<Trip> Trips,
    int MinutesLeft,
    ContactSummary? Contact = null,
    bool InsuranceLapsed = false,
    bool OffToday = false)
{
    /// <summary>
    /// The company's name; the driver's own name when the company did not resolve.
    /// </summary>
    public string RegisteredName => Organization?.Name ?? $"{Driver.First} {Driver.Last}".Trim();

    /// <summary>
    /// The business name the drivers call the carrier by — the driver's own <see cref="DrayageDriver.TradingName"/>,
    /// else the company's, else <see cref="RegisteredName"/>.
    /// </summary>
    public string Name =>
        Driver.TradingName.Length > 0
            ? Driver.TradingName
            : Organization?.TradingName is { Length: > 0 } tradingName ? tradingName : RegisteredName;
}
