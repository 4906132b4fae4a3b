namespace Ixrito.Drayage.Application;

/// <summary>
/// Over-height clearance grading. Owns the thresholds so every consumer grades alike.
/// Fail is strictly below the threshold (anything under 13.5 is a clipped trailer);
/// Warn covers <c>[13.5, 14)</c>.
/// </summary>
public static class Clearance
{
    public const double FailBelowFt = 13.5;
    public const double WarnBelowFt = 14.0;

    public static RoadSeverity Grade(double feet) =>
        feet < FailBelowFt ? RoadSeverity.Fail
        : feet < WarnBelowFt ? RoadSeverity.Warn
        : RoadSeverity.None;

    /// <summary>Feet and inches (13' 6"), truncated rather than rounded upward.</summary>
    public static string FeetAndInches(double feet)
    {
        // Rounding to six places before flooring absorbs float error, so a product such as
        // 161.9999999 still floors to 162 and prints 13' 6" rather than 13' 5".
        var inches = (int)Math.Floor(Math.Round(feet * 12.0, 6));
        return $"{inches / 12}' {inches % 12}\"";
    }
}
