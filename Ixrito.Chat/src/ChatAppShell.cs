/*
 * Builds a chat app shell: a grid with a navigation rail in one column and the current page in the
 * other, plus two clickable row widgets used in its lists. The constructor creates the rail,
 * either the fixed default or one built from a ShellDescription, and gives each PageHost its
 * content once. It then selects "Chats" and shows the workbench. The MountPage and UnmountPage
 * overrides add and remove a page in the content column. SlashCommandRow pairs a checkbox with a
 * command's name and note, and HomeListRow shows a title, a right-aligned detail and an optional
 * glyph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.Chat.Application;
using SkiaSharp;

namespace Ixrito.Chat
{
  /// <summary>
  /// One widget to paste into a shell. Destinations: New Chat, Home, Chats (the chat workbench), Projects, Agents, Workflows, Runs, Settings — native pages.
  /// </summary>
  public sealed class ChatAppShell : ModuleShell
  {
    private const int RailColumn = 0;
    private const int ContentColumn = 1;
    private UiElement _currentPage;

    /// <summary>
    /// Default rail, used only when no description is given: eight items in a fixed order, starting
    /// compact with the mode toggle shown.
    /// </summary>
    private static NavigationView Rail()
    {
      return new NavigationView
      {
        ShowModeToggle = true,
        DisplayMode = NavigationDisplayMode.Compact,
        BottomItemCount = 1,
        Items =
        {
          new NavigationItem { Glyph = IconGlyph.NewChat, Text = "New Chat" },
          new NavigationItem { Glyph = IconGlyph.Home, Text = "Home" },
          new NavigationItem { Glyph = IconGlyph.History, Text = "Chats" },
          new NavigationItem { Glyph = IconGlyph.Project, Text = "Projects" },
          new NavigationItem { Glyph = IconGlyph.Agent, Text = "Agents" },
          new NavigationItem { Glyph = IconGlyph.Workflow, Text = "Workflows" },
          new NavigationItem { Glyph = IconGlyph.Runs, Text = "Runs" },
          new NavigationItem { Glyph = IconGlyph.Settings, Text = "Settings" },
        },
      };
    }

    public ShellDescription Description { get; }

    /// <summary>
    /// The workbench is shown directly, while the other destinations are wrapped in PageHost
    /// instances that get their content in the constructor.
    /// </summary>
    public ChatWorkbench Bench { get; } = new ChatWorkbench();
    public PageHost HomePage { get; } = new PageHost();
    public PageHost ProjectsPage { get; } = new PageHost();
    public PageHost AgentsPage { get; } = new PageHost();
    public PageHost WorkflowsPage { get; } = new PageHost();
    public PageHost RunsPage { get; } = new PageHost();
    public PageHost SettingsPage { get; } = new PageHost();

    /// <summary>
    /// The constructor places this stack inside a ScrollView that becomes ProjectsPage's content,
    /// so project rows are added here.
    /// </summary>
    public StackPanel ProjectRows { get; } = new StackPanel { Spacing = 8, Padding = 24, AutoSize = true, StretchCross = true };
    public ChatHomePage Home { get; } = new ChatHomePage();
    public ChatAgentsPage Agents { get; } = new ChatAgentsPage();
    public ChatRunsPage Runs { get; } = new ChatRunsPage();
    public ChatWorkflowsPage Workflows { get; } = new ChatWorkflowsPage();
    public ChatSettingsPage Settings { get; } = new ChatSettingsPage();

    public ChatAppShell()
      : this(null)
    {
    }

    /// <summary>
    /// A null description gives the default rail, zero lead rows and an empty LeadActionNames list;
    /// otherwise all three come from the description.
    /// </summary>
    public ChatAppShell(ShellDescription description)
      : base(
          description == null ? Rail() : RailFromDocument(description, NavigationDisplayMode.Compact))
    {
      Description = description;
      LeadRowCount = description?.Lead.Count ?? 0;
      LeadActionNames = new List<string>(
        (description?.Lead ?? Array.Empty<ShellHeaderAction>()).Select(a => a.Name));
      var projectScroll = new ScrollView { Content = ProjectRows };
      ProjectsPage.Content = projectScroll;
      HomePage.Content = Home;
      AgentsPage.Content = Agents;
      WorkflowsPage.Content = Workflows;
      RunsPage.Content = Runs;
      SettingsPage.Content = Settings;
      // Selecting "Chats" and then showing Bench keeps the rail selection and the visible page in
      // step at startup.
      SelectDestination("Chats");
      // One star row lets both the rail and the page fill the full height.
      Rows.Add(GridLength.Star());
      Add(Nav, RailColumn, 0, 1, 1);
      ShowPage(Bench);
    }

    /// <summary>Shows <paramref name="content"/> in a dialog titled <paramref name="title"/>, closed by its own
    /// close button; returns it so the caller can close it.</summary>
    public Dialog ShowDialog(string title, UiElement content)
    {
      var dialog = new Dialog { Title = title, Content = content, Width = 520f };
      // Without a Scene the dialog is not shown, but it is still returned.
      Scene?.ShowDialog(dialog);
      return dialog;
    }

    /// <summary>Asks <paramref name="question"/> with one button per answer; <paramref name="answered"/> gets the
    /// chosen answer's index (closing the box answers nothing).</summary>
    public void Ask(string question, string[] answers, Action<int> answered)
    {
      // Without a Scene nothing is shown and answered is never called; the box gets an empty
      // title.
      if (Scene is { } scene) MessageBox.Show(scene, question, "", answered, answers);
    }

    protected override void MountPage(UiElement page)
    {
      Add(page, 0, ContentColumn, 1, 1);
    }

    protected override void UnmountPage(UiElement page)
    {
      Children.Remove(page);
    }

    protected override void OnPageShown(UiElement page)
    {
      // The check compares against the host, not the Home page inside it, so only showing HomePage
      // moves focus to the composer.
      if (ReferenceEquals(page, HomePage))
      {
        Home.FocusComposer();
      }
    }
  }

  /// <summary>
  /// Row with a checkbox at the left, the command name after it and the note right-aligned.
  /// </summary>
  public sealed class SlashCommandRow : Panel
  {
    private readonly CheckBox _check;

    public SlashCommandRow(SlashCommand command, bool isChecked)
    {
      Command = command;
      _check = new CheckBox
      {
        IsChecked = isChecked,
        Bounds = SKRect.Create(0, 0, 22, 22),
      };
      // Re-raises the checkbox change without its argument; readers use IsChecked for the new
      // state.
      _check.CheckedChanged += _ => CheckedChanged?.Invoke();
      Children.Add(_check);
    }

    public SlashCommand Command { get; }

    public bool IsChecked
    {
      get => _check.IsChecked;
      set => _check.IsChecked = value;
    }

    public UiElement CheckForTest => _check;

    public event Action CheckedChanged;

    public override void Layout()
    {
      // The 22x22 box sits 8 px from the left and is centred vertically, because MidY - 11 is half
      // its height above the middle.
      _check.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.MidY - 11, 22, 22));
      base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
      base.OnDraw(canvas);
      var t = Theme.Current;
      using var nameFont = t.Typography.Font(13f);
      using var noteFont = t.Typography.Font(11.5f);
      using var paint = new SKPaint { IsAntialias = true, Color = t.Color.Text };
      // Text starts at Left + 40, clear of the checkbox that ends at Left + 30. Adding 0.35 of the
      // font size to MidY lowers the baseline so the text sits roughly centred.
      canvas.DrawText(Command.Name, Bounds.Left + 40, Bounds.MidY + nameFont.Size * 0.35f, SKTextAlign.Left, nameFont, paint);
      paint.Color = t.Color.TextMuted;
      canvas.DrawText(Command.Note, Bounds.Right - 10, Bounds.MidY + noteFont.Size * 0.35f, SKTextAlign.Right, noteFont, paint);
    }
  }

  /// <summary>
  /// Clickable list row with a title, a muted detail on the right and an optional glyph on the
  /// left.
  /// </summary>
  public sealed class HomeListRow : Panel
  {
    private readonly Label _title;
    private readonly Label _detail;
    private readonly IconGlyph _glyph;

    public HomeListRow(string title, string detail, IconGlyph glyph = IconGlyph.None)
    {
      CornerRadius = 6;
      _glyph = glyph;
      _title = new Label { Text = title, FontSize = 12.5f, Color = Theme.Current.Color.Text };
      _detail = new Label { Text = detail, FontSize = 11.5f, Color = Theme.Current.Color.TextMuted };
      _title.IsHitTestVisible = false;
      _detail.IsHitTestVisible = false;
      Children.Add(_title);
      Children.Add(_detail);
    }

    public event Action Clicked;

    public string TitleForTest => _title.Text;
    public string DetailForTest => _detail.Text;
    /// <summary>
    /// Hovering either label also counts, so the highlight does not drop when the pointer is over
    /// text.
    /// </summary>
    public bool RowHovered => IsHovered || _title.IsHovered || _detail.IsHovered;

    protected override SKColor ResolveBackground(ThemeData theme)
    {
      return RowHovered ? theme.Color.ControlDisabled : SKColors.Transparent;
    }

    protected override void OnDraw(SKCanvas canvas)
    {
      base.OnDraw(canvas);
      if (_glyph == IconGlyph.None)
      {
        return;
      }
      // Quiet line glyph down the left — no bubbly chip.
      IconRenderer.Draw(
        canvas,
        _glyph,
        SKRect.Create(Bounds.Left + 10, Bounds.MidY - 7, 14, 14),
        Theme.Current.Color.TextMuted,
        1.6f);
    }

    protected override void OnPointerUp(PointerEvent e)
    {
      base.OnPointerUp(e);
      // Every pointer-up on the row raises Clicked; where the pointer is at that moment is not
      // checked.
      Clicked?.Invoke();
    }

    public override void Layout()
    {
      using var noteFont = Theme.Current.Typography.Font(11.5f);
      // Example: detail 50 px wide gives noteWidth 54. With Left 0, Right 300 and a glyph, the
      // detail starts at 236, the title at 32, and the title width is 300 - 10 - 54 - 10 - 32 =
      // 194.
      var noteWidth = noteFont.MeasureText(_detail.Text) + 4;
      _detail.ArrangeExact(SKRect.Create(Bounds.Right - 10 - noteWidth, Bounds.Top + 7, noteWidth, 16));
      // The extra 22 px clears the 14 px glyph drawn at Left + 10.
      var leftInset = 10f + (_glyph == IconGlyph.None ? 0f : 22f);
      var left = Bounds.Left + leftInset;
      // Math.Max keeps the title width at zero instead of negative when a long detail fills a
      // narrow row.
      _title.ArrangeExact(SKRect.Create(left, Bounds.Top + 6, Math.Max(0, Bounds.Right - 10 - noteWidth - 10 - left), 18));
      base.Layout();
    }
  }
}
