using Ixrito;
using BriraBex.Application;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex;

/// <summary>
/// The header's account affordance: the signed-in name and the app's environment, with the install actions
/// behind its own dropdown rather than at startup.
/// </summary>
/// <remarks>
/// Settings lives on the rail (<see cref="DrayageHostShell"/> mounts the account page as its last row), so this
/// menu is just the two exits.
/// </remarks>
public static class AccountChip
{
    /// <summary>Sign out's row label.</summary>
    public const string SignOutLabel = "Sign out";

    /// <summary>The row that returns an ended install choice to the picker.</summary>
    public const string OtherInstallLabel = "Use another install";

    /// <summary>The chip's fixed width, sized for a full name.</summary>
    public const float Width = 220f;

    /// <summary>
    /// Attach the chip's dropdown to the app's own header.
    /// </summary>
    /// <param name="app">The app whose header the chip joins.</param>
    /// <param name="start">The signed-in start; its outcomes close the app and bring the screen back.</param>
    /// <param name="options">The launch options, for the environment label.</param>
    public static DropDownButton Attach(DrayageApp app, InstallStart start, DrayageAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(start);
        // The admin app's label never carries an environment.
        var environment = start.AdminApp ? null : DrayageDataApi.Environment(new CompositionContext(
            options,
            app.Services.GetRequiredService<IHostSettingsStore>(),
            null));
        // Without a session account name the chip reads "Signed in".
        var account = start.Session?.AccountName ?? "Signed in";
        var chip = new DropDownButton
        {
            Text = environment is null ? account : $"{account} · {environment}",
        };
        chip.Bounds = SKRect.Create(0, 0, Width, 28f);
        // Settings is a rail destination, so the menu is sign-out plus the install change.
        var signOut = new MenuItem { Name = "signout", Text = SignOutLabel };
        // The returned tasks are dropped; the outcome arrives through the start's Changed event.
        signOut.Clicked += () => start.SignOutAsync();
        var change = new MenuItem { Name = "install", Text = OtherInstallLabel };
        change.Clicked += () => start.ChangeInstallAsync();
        chip.Items.Add(signOut);
        chip.Items.Add(change);
        // Each call adds one more chip, so it belongs once per built app.
        app.Host.Header.Children.Add(chip);
        return chip;
    }
}
