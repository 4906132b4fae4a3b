using System.Text;
using Ixrito.Accounting;
using Ixrito.Accounting.Application.Hosting;

namespace BriraBex;

/// <summary>
/// Routes an accounting request onto the hosted accounting module's own rail.
/// </summary>
public sealed class AccountingShellNavigator : IAccountingNavigator
{
    private readonly AccountingShell _shell;

    public AccountingShellNavigator(AccountingShell shell)
    {
        _shell = shell ?? throw new ArgumentNullException(nameof(shell));
    }

    /// <inheritdoc />
    public Task<NavigationOutcome> RequestAsync(AccountingDestination destination, CancellationToken ct)
    {
        var text = destination.Module.ToString();
        // The exact enum spelling is tried first, then the spaced form, so a rail labelled either
        // way matches.
        return _shell.SelectDestination(text) || _shell.SelectDestination(Spaced(text))
            ? Task.FromResult(NavigationOutcome.Went())
            : Task.FromResult(NavigationOutcome.Refused(
                $"Accounting has no destination '{text}'; its rail offers {string.Join(", ", _shell.Nav.Items.Select(i => i.Text))}."));
    }

    /// <summary>
    /// A rail destination's name in the rail's own spelling: the enum's member plus its spaces.
    /// </summary>
    /// <remarks>
    /// The enum's spelling is CamelCase, while the rail's text carries the spaces that make a destination
    /// readable; accepting both keeps the mapping from demanding the two files drift together.
    /// </remarks>
    private static string Spaced(string id)
    {
        // Eight extra characters of capacity leave room for a few inserted spaces before the
        // builder has to grow.
        var spaced = new StringBuilder(id.Length + 8);
        for (var i = 0; i < id.Length; i++)
        {
            // The first character keeps its case, so "JournalEntries" becomes "Journal entries".
            if (i > 0 && char.IsUpper(id[i]))
            {
                spaced.Append(' ').Append(char.ToLowerInvariant(id[i]));
            }
            else
            {
                spaced.Append(id[i]);
            }
        }
        return spaced.ToString();
    }
}
