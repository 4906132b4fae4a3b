namespace Ixrito.Drayage.Application;

/// <summary>
/// The terminal registry's presentation rules, kept beside the registry so the page, its summary line,
/// its detail view and its foot line name one answer per question and the rules stay testable apart from
/// any screen.
/// </summary>
public static class TerminalFacts
{
    /// <summary>
    /// What a terminal reads while no operator is named.
    /// </summary>
    public const string NoOperatorYet = "to pick";

    public static string KindLabel(TerminalKind kind) => kind switch
    {
        TerminalKind.Marine => "Marine",
        TerminalKind.RailRamp => "Rail ramp",
        TerminalKind.Depot => "Depot",
        TerminalKind.Cfs => "CFS",
        _ => kind.ToString(),
    };

    public static string PortCell(TerminalRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (row.Port is { } port)
        {
            return port.ComposedLabel;
        }

        // With no resolved port the raw LOCODE is shown; an empty one reads "no port".
        return row.Terminal.PortLocode.Length > 0 ? row.Terminal.PortLocode : "no port";
    }

    /// <summary>The operating firm, or the caution when no resolvable operator is seated.</summary>
    public static string OperatorCell(TerminalRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A set key the books no longer carry reads "not in Accounting"; a clear key reads the caution.
        return row.Operator?.Name ?? (row.Terminal.OperatorOrganizationId.Length > 0
                                          ? "not in Accounting"
                                          : NoOperatorYet);
    }

    /// <summary>How many line calls this terminal makes, for the count the row reads.</summary>
    public static int LineCount(TerminalRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row.Lines.Count;
    }

    /// <summary>
    /// The day at the place a terminal sits, as opposed to where this process runs.
    /// </summary>
    public static DateOnly LocalToday(System.TimeProvider clock, string timeZone)
    {
        // DateTime of the offset is the wall time in that zone, so the date is the terminal's day,
        // not the UTC day.
        return DateOnly.FromDateTime(LocalNow(clock, timeZone).DateTime);
    }

    ///<summary>Gives a terminal's current moment: falls back to <paramref name="clock"/>'s own when no place is named or the zone is gone.</summary>
    public static DateTimeOffset LocalNow(System.TimeProvider clock, string timeZone)
    {
        ArgumentNullException.ThrowIfNull(clock);

        if (timeZone is { Length: > 0 })
        {
            try
            {
                // The zone id is looked up on the host, so an id known on one system can miss on
                // another and fall back.
                return TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.FindSystemTimeZoneById(timeZone));
            }
            catch (TimeZoneNotFoundException)
            {
                // A zone name the operating system does not know falls through to this wire's own day.
            }
            catch (InvalidTimeZoneException)
            {
                // A zone carrying bad data falls through the same way.
            }
        }

        // The fallback is the clock's local zone, so the day shown can differ from the terminal's
        // own when the zone is blank or unknown.
        return clock.GetLocalNow();
    }

    ///<summary>Gives the refusal when a terminal takes no lines, or null when it does.</summary>
    public static string? AppointmentsRefusal(TerminalRow row)
    {
        // LineCount throws on a null row, so this needs no guard of its own.
        return LineCount(row) > 0
                   ? null
                   : "No line calls here. Nothing can be appointed at this terminal.";
    }

    /// <summary>One sentence gathering the held facts, for a foot line or a confirmation.</summary>
    public static string Summary(TerminalRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        Terminal terminal = row.Terminal;
        // A resolved port shows its name, not the composed label PortCell uses; blank parts read
        // as a dash.
        return $"{KindLabel(terminal.Kind)} at {row.Port?.Name ?? Dash(terminal.PortLocode)}, "
             + $"registered as {OperatorCell(row)}. "
             + $"Gate {Dash(terminal.Gate)}. Appointments through {Dash(terminal.AppointmentSystem)}.";
    }

    /// <summary>The firm's address, its non-blank parts joined by commas.</summary>
    public static string Location(OrganizationSummary? organization)
    {
        if (organization is null)
        {
            return "—";
        }

        OrganizationAddress address = organization.Address;
        string composed = string.Join(
            ", ",
            new[] { address.Line1, address.Line2, address.City, address.State, address.PostalCode, address.Country }
               .Where(part => part.Trim().Length > 0));

        return composed.Length > 0 ? composed : "—";
    }

    /// <summary>
    /// The foot line: how many terminals are shown out of all on file, with the rail ramp and operator
    /// counts. <paramref name="shown"/> is what the search returned; <paramref name="all"/> is every
    /// terminal on file.
    /// </summary>
    public static string FootLine(IReadOnlyCollection<Terminal> all, int shown)
    {
        ArgumentNullException.ThrowIfNull(all);

        // Counts run over every terminal on file, not only the shown ones, so they stay fixed
        // while searching.
        int railRamps = all.Count(t => t.Kind == TerminalKind.RailRamp);
        // Terminals sharing an operator id count once; empty ids are not an operator.
        int operators = all.Select(t => t.OperatorOrganizationId)
                           .Where(id => id.Length > 0)
                           .Distinct(StringComparer.Ordinal)
                           .Count();

        return $"{shown:N0} of {all.Count:N0} shown · {all.Count:N0} terminals · "
             + $"{railRamps:N0} rail ramp · {operators:N0} operating organizations";
    }

    /// <summary>The page's search predicate over name, firms, port and operator, ignoring case.</summary>
    public static bool Matches(TerminalRow row, string? search)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A null or whitespace-only search matches every row.
        string query = search?.Trim() ?? "";
        if (query.Length == 0)
        {
            return true;
        }

        Terminal terminal = row.Terminal;
        return terminal.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || terminal.Firms.Contains(query, StringComparison.OrdinalIgnoreCase)
            || PortCell(row).Contains(query, StringComparison.OrdinalIgnoreCase)
            || OperatorCell(row).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private static string Dash(string value) => value.Trim().Length > 0 ? value.Trim() : "—";
}
