using Ixrito.Accounting.Application.Hosting;
namespace Ixrito.Accounting.Application.Books;

/// <summary>
/// Book settings + the permission studio, as a desk-driven service. It is a thin layer over the
/// engine's book contract, kept off the page code-behind.
/// </summary>
public sealed class SettingsService(IBook book)
{
    /// <summary>The book's settings.</summary>
    public Task<BookSettings> SettingsAsync(CancellationToken ct = default) => book.BookSettingsAsync(ct);

    /// <summary>One row per action, its grant state.</summary>
    public Task<IReadOnlyList<PermissionRow>> PermissionsAsync(CancellationToken ct = default)
        => book.PermissionsAsync(ct);

    /// <summary>
    /// Whether the studio is shown at all, as decided by
    /// <see cref="AccountingPermissions.Draws"/>; when it isn't, the page hides the section.
    /// </summary>
    public static bool ShowsPermissionSection(IAccountingPermissions permissions) =>
        AccountingPermissions.Draws(permissions);

    /// <summary>Grants or withholds an action.</summary>
    public Task SetPermissionAsync(string action, bool granted, CancellationToken ct = default)
        => book.SetPermissionAsync(action, granted, ct);
}
