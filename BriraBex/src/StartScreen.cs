/*
 * Shows the start flow one step at a time, driven by an InstallStart. Each Changed event from it
 * clears the column and rebuilds it from the current Step, adding a heading, explanatory text, any
 * status message and buttons that call back into InstallStart. Layout then centres the column. The
 * Actions dictionary and Heading show what the latest rebuild put on screen.
 */
using System.Runtime.Versioning;
using Ixrito;
using Ixrito.Identity;
using SkiaSharp;

namespace BriraBex;

/// <summary>
/// The part of the app a person sees until it can open: the address to connect to, then signing in with their work account.
///
/// It shows one step at a time, and for the ones that wait on another machine (entering the address, signing in) it
/// says so — a button that does nothing until a server answers looks broken even when nothing is wrong.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StartScreen : Panel
{
    public const float ColumnWidth = 440f;
    public const float HeadingHeight = 44f;
    public const float FieldHeight = 32f;
    public const string ConnectLabel = "Connect";
    public const string SignInLabel = "Sign in with Microsoft";
    public const string OtherAccountLabel = "Sign in with another account";
    public const string OtherInstallLabel = "Use another install";

    readonly InstallStart _start;
    readonly string _title;
    readonly StackPanel _column;
    /// <summary>
    /// Keyed by button label with ordinal comparison. It is cleared on each rebuild, so it holds
    /// only the buttons on screen now.
    /// </summary>
    readonly Dictionary<string, Button> _actions = new(StringComparer.Ordinal);

    public string Heading { get; private set; } = "";

    public StartScreen(string title, InstallStart start)
    {
        _title = title;
        _start = start ?? throw new ArgumentNullException(nameof(start));

        // Built once and re-added on every Connect step, so what the person typed survives
        // rebuilds.
        Address = new TextBox { Placeholder = "yourcompany.example" };
        Address.Bounds = SKRect.Create(0, 0, 0, FieldHeight);
        // Submitting the form is the same as pressing Connect.
        Address.Submitted += typed => _start.ConnectAsync(typed);

        _column = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14f, StretchCross = true };
        Children.Add(_column);
        // Every state change triggers a full rebuild. The first Show call fills the screen for
        // whatever step InstallStart is already at.
        _start.Changed += Show;
        Show();
    }

    public TextBox Address { get; }

    public IReadOnlyDictionary<string, Button> Actions => _actions;

    public override void Layout()
    {
        // Caps the column at 440 with a 24-pixel margin each side, never negative. For example,
        // with bounds 1000 wide and 600 high, width is 440, the left edge is offset 280, and the
        // top sits 108 down (18% of 600, above the 40 minimum).
        var width = Math.Min(ColumnWidth, Math.Max(0f, Bounds.Width - 48f));
        var top = Bounds.Top + Math.Max(40f, Bounds.Height * 0.18f);
        _column.Bounds = SKRect.Create(Bounds.Left + (Bounds.Width - width) / 2f, top, width, Math.Max(0f, Bounds.Bottom - top));
        _column.Layout();
    }

    void Show()
    {
        // Without this, each rebuild would stack new children under the old ones.
        _column.Children.Clear();
        _actions.Clear();
        var connection = _start.Connection?.Name;
        switch (_start.Step)
        {
            case StartStep.Connect:
                Title("Connect to BriraBex");
                Text("Enter your company's BriraBex address. Your IT admin has it.");
                _column.Children.Add(Address);
                Action(ConnectLabel, IconGlyph.ArrowRight, ButtonVariant.Primary, () => _start.ConnectAsync(Address.Text));
                break;
            case StartStep.SignIn:
                // If Connection is null, the concatenation yields just "Sign in to ".
                Title("Sign in to " + connection);
                Text(_title + " uses your work account at " + _start.Connection?.Host + ".");
                Action(SignInLabel, IconGlyph.Signin, ButtonVariant.Primary, _start.SignInAsync);
                Action(OtherInstallLabel, IconGlyph.None, ButtonVariant.Secondary, _start.ChangeInstallAsync);
                break;
            case StartStep.Refused:
                Title("You can't open this app yet");
                Action(OtherAccountLabel, IconGlyph.Person, ButtonVariant.Primary, _start.SignOutAsync);
                Action(OtherInstallLabel, IconGlyph.None, ButtonVariant.Secondary, _start.ChangeInstallAsync);
                break;
            case StartStep.Ready:
                Title("Opening " + _title + "…");
                break;
            // Reached for Working. It shows the connection name, or the app title if there is no
            // connection yet.
            default:
                Title(connection ?? _title);
                break;
        }
        var message = _start.Message;
        if (!string.IsNullOrEmpty(message))
        {
            // On steps where the person must act, the message is shown in the failure colour. On
            // Working and Ready it is shown muted.
            Text(message, _start.Step is StartStep.Connect or StartStep.SignIn or StartStep.Refused
                ? Theme.Current.Color.StatusFail
                : Theme.Current.Color.TextMuted);
        }
        // Lays the new children out at once instead of waiting for the next layout pass.
        Layout();
    }

    void Title(string text)
    {
        // Each step calls Title exactly once, so Heading always matches the visible heading.
        Heading = text;
        var heading = new Label { Text = text, FontSize = 24f, Bold = true };
        heading.Bounds = SKRect.Create(0, 0, 0, HeadingHeight);
        _column.Children.Add(heading);
    }

    void Text(string text, SKColor? color = null) =>
        _column.Children.Add(new TextBlock { Text = text, FontSize = 14f, LineSpacing = 1.4f, Color = color });

    void Action(string label, IconGlyph glyph, ButtonVariant variant, Func<Task> run)
    {
        var button = new Button { Text = label, Glyph = glyph, Variant = variant };
        button.Bounds = SKRect.Create(0, 0, 0, FieldHeight);
        // The returned task is dropped. Clicking only starts the action.
        button.Clicked += () => run();
        // Adding a second button with the same label would replace the first in the dictionary,
        // but not in the column.
        _actions[label] = button;
        _column.Children.Add(button);
    }
}
