using System;
using System.Collections.Generic;
using System.Linq;

using Ixrito.Administration.Application;
using Ixrito.Markup;

using SkiaSharp;

namespace Ixrito.Administration.Shell;

/// <summary>The session states' one page: a column on the host colours, an icon, a title and one fact grid — the two pages differ only in what they hold, so the grids, the sign-in row and the theme pass stay one place.</summary>
public abstract class SessionPage : Grid
{
    /// <summary>The column's width, the measure the session pages share so they do not shift between one another. The column sits between two equal star rows.</summary>
    public const float ColumnWidth = 560f;

    public StackPanel Column { get; } = new() { Spacing = 16f };

    public Icon HeadingIcon { get; } = new() { Bounds = SKRect.Create(0, 0, 24, 24) };
    public Label Heading { get; } = new() { FontSize = 17f, Bold = true, Bounds = SKRect.Create(0, 0, ColumnWidth - 40, 24) };
    public TextBlock Body { get; } = new() { FontSize = 13f, Bounds = SKRect.Create(0, 0, ColumnWidth, 60) };

    public Card FactsCard { get; } = new() { Padding = 14f, Bounds = SKRect.Create(0, 0, ColumnWidth, 130) };
    public Grid FactsGrid { get; } = new() { ColumnSpacing = 12f, RowSpacing = 0f, PaddingHorizontal = 0f };
    /// <summary>
    /// There are exactly three fact rows. The constructor loop and ShowFacts both index 0 to 2.
    /// </summary>
    private readonly Label[] _keys = [new Label(), new Label(), new Label()];
    private readonly Label[] _values = [new Label(), new Label(), new Label()];

    /// <summary>The three fact keys, in the order the states draw them; the same labels styled and filled per state.</summary>
    public IReadOnlyList<Label> FactNames => _keys;

    /// <summary>The three value cells beside them; <see cref="Facts"/> reads them in the same order.</summary>
    public IReadOnlyList<Label> FactValues => _values;

    /// <summary>The column's fact values in order — what the page states, without reaching a child index.</summary>
    public IReadOnlyList<string> Facts => [.. _values.Select(v => v.Text)];

    public Button SignInButton { get; }

    /// <summary>
    /// values needs at least three entries, one per fact row. A null iconColor leaves the heading
    /// icon without a theme colour.
    /// </summary>
    protected SessionPage(string glyph, string title, (string, string, string) keys, (float Size, bool Mono)[] values, Func<ThemeData, SKColor>? iconColor)
    {
        Heading.Text = title;
        HeadingIcon.Glyph = ModuleShell.GlyphFor(glyph);
        _iconColor = iconColor;
        SignInButton = new Button { Text = "Sign in", Glyph = ModuleShell.GlyphFor("login"), Bounds = SKRect.Create(0, 0, 90, 28) };
        SignInButton.Clicked += () => SignInRequested?.Invoke();
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10f, Bounds = SKRect.Create(0, 0, ColumnWidth, 26) };
        heading.Children.Add(HeadingIcon);
        heading.Children.Add(Heading);
        FactsGrid.Columns.Add(GridLength.Auto);
        FactsGrid.Columns.Add(GridLength.Star(1f));
        // The tuple is turned into an array so the loop can index it alongside values.
        var labels = new[] { keys.Item1, keys.Item2, keys.Item3 };
        for (var i = 0; i < 3; i++)
        {
            // Each fact row is 30 px tall. Three rows make 90 px, which fits in the 130 px card
            // with its 14 px padding on each side.
            FactsGrid.Rows.Add(GridLength.Pixels(30));
            _keys[i].Text = labels[i];
            _keys[i].FontSize = 12.5f;
            _keys[i].AutoSize = true;
            _keys[i].VerticalAlignment = Alignment.Center;
            FactsGrid.Add(_keys[i], i, 0);
            _values[i].FontSize = values[i].Size;
            _values[i].Mono = values[i].Mono;
            _values[i].AutoSize = true;
            _values[i].HorizontalAlignment = Alignment.Start;
            _values[i].VerticalAlignment = Alignment.Center;
            FactsGrid.Add(_values[i], i, 1);
        }
        FactsCard.Children.Add(FactsGrid);
        Column.Children.Add(heading);
        Column.Children.Add(Body);
        Column.Children.Add(FactsCard);
        // Star, fixed and star columns centre the 560 px column horizontally. The rows below
        // centre a 420 px band vertically.
        Columns.Add(GridLength.Star(1f));
        Columns.Add(GridLength.Pixels(ColumnWidth));
        Columns.Add(GridLength.Star(1f));
        Rows.Add(GridLength.Star(1f));
        Rows.Add(GridLength.Pixels(420f));
        Rows.Add(GridLength.Star(1f));
        Add(Column, 1, 1);
    }

    public override void Layout()
    {
        // The host's palette lives in Theme.Current: re-colour once per theme.
        if (!ReferenceEquals(_themedFor, Theme.Current))
        {
            var theme = Theme.Current;
            _themedFor = theme;
            Body.Color = theme.Color.TextMuted;
            Foot.Color = theme.Color.TextDisabled;
            foreach (var key in _keys) key.Color = theme.Color.TextMuted;
            HeadingIcon.Color = _iconColor?.Invoke(theme);
        }
        base.Layout();
    }

    /// <summary>Raised when the sign-in button is clicked.</summary>
    public event Action? SignInRequested;

    /// <summary>Whether the sign-in button is part of this page's action row.</summary>
    public bool OffersSignIn => SignInRow.Children.Contains(SignInButton);
    protected abstract StackPanel SignInRow { get; }

    /// <summary>Puts the sign-in button first in the action row, or takes it out.</summary>
    public void OfferSignIn(bool offer)
    {
        // This guard keeps the button from being inserted twice or removed when it is absent.
        if (offer == OffersSignIn) return;
        if (offer) SignInRow.Children.Insert(0, SignInButton);
        else SignInRow.Children.Remove(SignInButton);
    }

    /// <summary>The non-interactive facts line both states end with.</summary>
    protected abstract TextBlock Foot { get; }

    private readonly Func<ThemeData, SKColor>? _iconColor;
    private ThemeData? _themedFor;

    /// <summary>Fills the value column beside the keys.</summary>
    protected void ShowFacts(string a, string b, string c)
    {
        _values[0].Text = a;
        _values[1].Text = b;
        _values[2].Text = c;
    }
}

/// <summary>The "Can't reach the platform" state: the failure, three facts, and Retry / Change platform URL.</summary>
public sealed class UnreachablePage : SessionPage
{
    public StackPanel Buttons { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 8f, Bounds = SKRect.Create(0, 0, ColumnWidth, 28) };
    public Button RetryButton { get; } = new() { Text = "Retry", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("replay"), Bounds = SKRect.Create(0, 0, 77, 28) };
    public Button ChangeUrlButton { get; } = new() { Text = "Change platform URL", Variant = ButtonVariant.Text, Glyph = ModuleShell.GlyphFor("settings"), Bounds = SKRect.Create(0, 0, 176, 28) };
    public TextBlock Footnote { get; } = new() { Text = "Settings stays reachable: it is this app's own, not the platform's.", FontSize = 11.5f, Bounds = SKRect.Create(0, 0, ColumnWidth, 32) };

    protected override StackPanel SignInRow => Buttons;
    protected override TextBlock Foot => Footnote;

    public UnreachablePage() : base("cloud", "Can't reach the platform", ("Platform URL", "Last attempt", "Edition"), [(12f, true), (12f, true), (12.5f, false)], theme => theme.Color.StatusWarnText)
    {
        RetryButton.Clicked += () => RetryRequested?.Invoke();
        ChangeUrlButton.Clicked += () => ChangeUrlRequested?.Invoke();
        // Sign in gets the primary style to match Retry in the same row.
        SignInButton.Variant = ButtonVariant.Primary;
        Buttons.Children.Add(RetryButton);
        Buttons.Children.Add(ChangeUrlButton);
        Column.Children.Add(Buttons);
        Column.Children.Add(Footnote);
        // Show(null) gives the page its no-session text before any state arrives.
        Show(null);
    }

    public bool OffersRetry => Buttons.Children.Contains(RetryButton);

    /// <summary>Puts Retry first in the action row, or takes it out.</summary>
    public void OfferRetry(bool offer)
    {
        // This guard keeps Retry from being inserted twice.
        if (offer == OffersRetry) return;
        if (offer) Buttons.Children.Insert(0, RetryButton);
        else Buttons.Children.Remove(RetryButton);
    }
    /// <summary>Raised by Retry and by Change platform URL; the owning shell wires them.</summary>
    public event Action? RetryRequested;
    public event Action? ChangeUrlRequested;

    /// <summary>Shows why the platform gave no edition; null when there is no session.</summary>
    public void Show(SessionState? state)
    {
        // The switch arms below are ordered from most specific to least. A known Reach must match
        // before the plain Address arm, and a null state or null Address falls through to the last
        // arm.
        var address = state?.Address ?? "no platform bound";
        (Heading.Text, Body.Text) = state switch
        {
            { Address: not null and var platform, Reach: PlatformReach.Forbidden } =>
                ("The platform refused this account",
                    $"{platform} knows the signed-in account and will not answer it. Signing in again asks the same question: ask the platform's administrator for access, then Retry."),
            { Address: not null and var platform, Reach: PlatformReach.SignInRequired } =>
                ("Sign in to reach the platform",
                    $"{platform} answers only a signed-in account, and this session has none it accepts. Sign in, and Administration asks it again which edition this install is. Until then nothing is guessed."),
            { Address: not null and var platform, Reach: PlatformReach.Unknown } =>
                ("The platform names no edition",
                    $"{platform} answered, but not with an edition this module knows. Until it does there is nothing to administer, and nothing is guessed."),
            { Address: not null and var platform } =>
                ("Can't reach the platform",
                    $"Administration calls {platform} for everything it shows, and the platform has not answered with an edition. Until it does there is no edition, so there is nothing to administer and nothing is guessed."),
            _ => ("Can't reach the platform", "No platform address is bound to this install, so there is no edition and nothing to administer. Nothing is guessed."),
        };
        // The facts are the address, then the attempt time with its detail (for example, "14:05:09
        // · No answer."), then the edition. Edition is always "none" on this page.
        ShowFacts(
            address,
            state is not null ? $"{state.AttemptedAt:HH:mm:ss} · {state.Detail ?? "No answer."}" : "not yet",
            "none");
    }
}

/// <summary>The "Access required" state: who signed in, their teams, the role needed, and Sign in — the foot names the Tenant Admin team role that unlocks administration.</summary>
public sealed class LockedPage : SessionPage
{
    /// <summary>
    /// This is kept as a constant because the signed-in branch of Show restores it after the
    /// sign-in branch has replaced it.
    /// </summary>
    private const string AskATenantAdmin = "Ask a Tenant Admin to add an Entra group you belong to to a team that holds Tenant Admin.";

    public TextBlock Advice { get; } = new() { Text = AskATenantAdmin, FontSize = 11.5f, Bounds = SKRect.Create(0, 0, ColumnWidth, 32) };
    public StackPanel Actions { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 8f, Bounds = SKRect.Create(0, 0, ColumnWidth, 28) };

    protected override StackPanel SignInRow => Actions;
    protected override TextBlock Foot => Advice;

    public LockedPage() : base("lock", "Administration needs Tenant Admin", ("Signed in as", "Your teams", "Needed"), [(12.5f, false), (12.5f, false), (12.5f, false)], null)
    {
        // There is no Retry here, so Sign in is the primary action.
        SignInButton.Variant = ButtonVariant.Primary;
        Column.Children.Add(Actions);
        Column.Children.Add(Advice);
        Show(null);
    }

    public void Show(SessionState? state)
    {
        // No account the platform accepts: signing in is the one fix.
        if (state is { Reach: PlatformReach.SignInRequired })
        {
            Heading.Text = "Sign in to administer";
            Body.Text = "The platform is reachable, but it admits no account from this session: there is no signed-in identity, or the signed-in account's access has been revoked."
                + " Signing in is the one fix; the platform's administrator does not enroll or grant a new account by hand, and the edition answer is whatever the platform says after sign-in.";
            Advice.Text = "What the account may do is the platform's answer after sign-in, not assumed from signing in.";
            ShowFacts("nobody the platform accepts", "not read until you sign in", "Tenant Admin (a team role)");
            return;
        }
        // The heading, body and advice are all set again because an earlier Show may have left the
        // sign-in texts in place.
        var who = state?.Account ?? "an account the platform did not name";
        Heading.Text = "Administration needs Tenant Admin";
        Body.Text = $"You are signed in as {who}. No team you are in holds a role with ManageSecurity, so every administration call is refused."
            + " Nothing here is broken — this is deny by default doing its job.";
        Advice.Text = AskATenantAdmin;
        ShowFacts(who, "none that hold ManageSecurity", "Tenant Admin (a team role)");
    }
}
