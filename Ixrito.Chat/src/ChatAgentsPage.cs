/*
 * Presents the agent list as clickable cards beside a PROJECTS scope panel whose checkboxes assign
 * the selected agent to projects, and turns each user gesture into an event for the owner to act
 * on. The owner pushes data in through Rows and Projects; each of these setters, and
 * SelectedAgentId, rebuilds the card and tick children and re-runs Layout, so the children are
 * regenerated rather than patched. Selection is the shared state: it decides which card gets the
 * accent border, whether the scope panel is mounted at all, what the scope label reads, and which
 * agent id a tick event carries. Layout places the header, then either the centred empty state or
 * the card scroll, then the scope panel as a right column or, below ScopeFoldWidth, stacked under
 * the cards.
 */
namespace Ixrito.Chat;

using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

// A chat's agents — the first-class reusable things. Everything lives on the one Agents
// page; PROJECTS ticks belong on an agent, so assignment is scoped by choosing an agent.
// The ticks are a many-to-many write to the agent record that travels with it when it syncs.
//
// Hand-drawn, still laid out natively (there is no Column/Row element), per the
// ChatPage/SettingsPage/ChatProjectsPage convention.

public class ChatAgentsPage : Ixrito.Panel
{
    readonly Label _title;
    readonly Label _count;
    readonly Button _newAgent;
    readonly StackPanel _cards;
    readonly ScrollView _cardScroll;
    readonly TextBlock _empty;
    readonly TextBlock _emptySecondary;
    readonly Label _scopeLabel;
    readonly Ixrito.Panel _tickCard;
    readonly StackPanel _ticks;
    readonly TextBlock _manyToMany;
    readonly Ixrito.Panel _globalRule;
    readonly Icon _globalIcon;
    readonly TextBlock _globalText;
    readonly TextBlock _noProjects;
    /// <summary>
    /// Id of the agent whose scope the tick list edits; null means no selection, which unmounts the
    /// scope panel on the next tick rebuild.
    /// </summary>
    string? _selectedId;
    /// <summary>
    /// Mirrors the last MountScopePanel call so Layout can skip arranging scope elements that are
    /// not children.
    /// </summary>
    bool _scopeMounted;

    /// <summary>
    /// Outer padding; Layout insets content by these on each side, so the usable width is
    /// Bounds.Width - 56.
    /// </summary>
    const float PadX = 28f;
    const float PadY = 20f;
    const float HeaderHeight = 26f;
    const float HeaderGap = 14f;
    /// <summary>
    /// Fixed width of the unfolded scope column; with ColumnGap, the cards get the width left after
    /// 360.
    /// </summary>
    const float ScopeColumn = 340f;
    const float ColumnGap = 20f;
    const float CardGap = 8f;
    /// <summary>
    /// Each project row in the tick list is this tall; the tick card's height is derived from it in
    /// Layout.
    /// </summary>
    const float TickRowHeight = 30f;

    // The scope panel is a fixed right column; below this width it would squeeze the
    // cards down to a sliver, so it folds underneath them instead. A readability fold,
    // like the settings SectionsFoldWidth.
    public const float ScopeFoldWidth = 900f;

    // The empty state is a call to action, not a header.
    public const float EmptyHintWidth = 440f;
    /// <summary>
    /// 44 for the main hint, an 8 gap and 20 for the secondary line: the block Layout centres
    /// vertically.
    /// </summary>
    public const float EmptyHintHeight = 72f;

    public ChatAgentsPage()
    {
        _title = new Label { Text = "Agents", FontSize = 18, Bounds = SKRect.Create(0, 0, 0, HeaderHeight) };
        _count = new Label { Text = "0", FontSize = 12, Color = Theme.Current.Color.TextMuted, Bounds = SKRect.Create(0, 0, 0, HeaderHeight) };
        _newAgent = new Button { Text = "New agent", Glyph = IconGlyph.Plus, Variant = ButtonVariant.Primary, Bounds = SKRect.Create(0, 0, 126, HeaderHeight) };
        // Only forwards the press; creating the agent is left to the subscriber.
        _newAgent.Clicked += () => NewAgentRequested?.Invoke();
        // Cards are re-created wholesale by RebuildCards, so this panel only holds AgentCard
        // children.
        _cards = new StackPanel { Spacing = CardGap, AutoSize = true, StretchCross = true };
        _cardScroll = new ScrollView { Content = _cards, ContentInsetRight = 8 };
        _empty = new TextBlock
        {
            Text = "No agents yet. An agent is instructions + access you reuse across chats — New agent creates one, and Identity alone is enough to save.",
            FontSize = 13,
            Color = Theme.Current.Color.TextMuted,
            LineSpacing = 1.5f,
            TextAlignment = Alignment.Center,
        };
        _emptySecondary = new TextBlock
        {
            Text = "Everything here will be yours — there is no catalog to browse.",
            FontSize = 11.5f,
            Color = Theme.Current.Color.TextDisabled,
            LineSpacing = 1.5f,
            TextAlignment = Alignment.Center,
        };
        _scopeLabel = new Label { Text = "PROJECTS", FontSize = 11, Color = Theme.Current.Color.TextMuted, Bounds = SKRect.Create(0, 0, 0, 16) };
        _noProjects = new TextBlock { Text = "No projects yet. Until there is one, every agent is global.", FontSize = 11, Color = Theme.Current.Color.TextDisabled };
        _ticks = new StackPanel { Spacing = 0, AutoSize = true, StretchCross = true };
        // The tick list sits inside the flat surface; _ticks holds either the placeholder text or
        // one row per project.
        _tickCard = new BorderedSurface { Children = { _ticks } };
        _manyToMany = new TextBlock
        {
            Text = "Many-to-many: one agent serves several projects, one project offers several agents. " +
                   "Ticking a box is a single write to the AGENT record, so the assignment travels with the " +
                   "agent when it syncs.",
            FontSize = 10.5f,
            Color = Theme.Current.Color.TextDisabled,
            LineSpacing = 1.5f,
        };
        _globalIcon = new Icon { Glyph = IconGlyph.Warning };
        _globalText = new TextBlock
        {
            Text = "No projects ticked means global — offered everywhere, including standalone chats. A " +
                   "global agent may hold read-only grants only: with no named project its write " +
                   "blast radius is every folder you ever open.",
            FontSize = 10.5f,
            Color = Theme.Current.Color.TextDisabled,
            LineSpacing = 1.5f,
        };
        // Icon and text are positioned by hand in Layout, since the surface uses manual child
        // layout.
        _globalRule = new BorderedSurface { Children = { _globalIcon, _globalText } };

        Children.Add(_title);
        Children.Add(_count);
        Children.Add(_newAgent);
        Children.Add(_cardScroll);
        Children.Add(_empty);
        Children.Add(_emptySecondary);
        // Starts unmounted: there is no selection until Rows brings at least one agent.
        MountScopePanel(false);
    }

    // The ticks are a many-to-many write to one AGENT record, so they only mean anything
    // with an agent selected — and the list reads far more clearly alone until one is.
    // Membership is explicit, as the settings sections do.
    void MountScopePanel(bool mounted)
    {
        // Adds only what is missing, so repeated calls with true never duplicate a child; false
        // removes all four each time.
        foreach (var element in new UiElement[] { _scopeLabel, _tickCard, _manyToMany, _globalRule })
        {
            if (mounted && !Children.Contains(element))
            {
                Children.Add(element);
            }
            else if (!mounted)
            {
                Children.Remove(element);
            }
        }
        _scopeMounted = mounted;
    }

    public event Action? NewAgentRequested;
    public event Action<string>? AgentSelected;
    /// <summary>
    /// Pairs the card's action with its agent id, so cards never need to know the page.
    /// </summary>
    public event Action<string, ChatAgentAction>? AgentActionRequested;
    /// <summary>
    /// Arguments are the agent id, the project id and the new ticked state.
    /// </summary>
    public event Action<string, string, bool>? ProjectAssignmentChanged;

    public Button NewAgentButtonForTest => _newAgent;
    public TextBlock EmptyHintForTest => _empty;
    public TextBlock EmptySecondaryHintForTest => _emptySecondary;
    /// <summary>
    /// Builds a fresh list from the current card children on each read.
    /// </summary>
    public IReadOnlyList<AgentCard> CardsForTest => _cards.Children.OfType<AgentCard>().ToList();
    public IReadOnlyList<CheckBox> ProjectTicksForTest => _ticks.Children.OfType<ProjectTickRow>().Select(r => r.BoxForTest).ToList();

    public IReadOnlyList<ChatAgentRow> Rows
    {
        get => _rows;
        set
        {
            _rows = value;
            // The header count is every row, enabled or not.
            _count.Text = value.Count.ToString();
            // Keep the selection while that agent still exists; otherwise fall back to the
            // first, so the scope panel is never pointed at nothing while there are cards.
            if (_selectedId is null || value.All(r => r.Id != _selectedId))
            {
                // E.g. if the selected id is absent from the new list, the first row becomes
                // selected; an empty list leaves null, which unmounts the scope panel.
                _selectedId = value.Count > 0 ? value[0].Id : null;
            }
            // Both rebuilds must come before Layout, which arranges whatever children they leave.
            RebuildCards();
            RebuildTicks();
            Layout();
        }
    }
    IReadOnlyList<ChatAgentRow> _rows = Array.Empty<ChatAgentRow>();

    public IReadOnlyList<ChatAgentProjectTick> Projects
    {
        get => _projects;
        set
        {
            _projects = value;
            // Projects do not affect the cards, so only the tick list is rebuilt.
            RebuildTicks();
            Layout();
        }
    }
    IReadOnlyList<ChatAgentProjectTick> _projects = Array.Empty<ChatAgentProjectTick>();

    public string? SelectedAgentId
    {
        get => _selectedId;
        set
        {
            // Skipping an unchanged id avoids re-creating every card and tick row for nothing.
            if (_selectedId == value)
            {
                return;
            }
            _selectedId = value;
            // Cards must be rebuilt because each card takes its selected flag at construction and
            // never changes it.
            RebuildCards();
            RebuildTicks();
            Layout();
        }
    }

    /// <summary>
    /// Compared against the full page width, not the padded width; e.g. 899 folds, 900 does not.
    /// </summary>
    public bool ScopeFolded => Bounds.Width < ScopeFoldWidth;
    public int CardCount => _cards.Children.Count;
    public bool ScopePanelMounted => _scopeMounted;

    /// <summary>
    /// Replaces every card from _rows; each card's handlers capture that row's id, so clicks and
    /// menu actions report the right agent.
    /// </summary>
    void RebuildCards()
    {
        _cards.Children.Clear();
        foreach (var row in _rows)
        {
            var card = new AgentCard(row, row.Id == _selectedId);
            card.Clicked += () =>
            {
                // The selection is applied first, which rebuilds the cards and ticks, and only
                // then is the owner told.
                SelectedAgentId = row.Id;
                AgentSelected?.Invoke(row.Id);
            };
            card.ActionRequested += action => AgentActionRequested?.Invoke(row.Id, action);
            _cards.Children.Add(card);
        }
    }

    /// <summary>
    /// Mounts or unmounts the scope panel by selection, then refills the tick list from _projects
    /// and relabels the panel with the selected agent's name.
    /// </summary>
    void RebuildTicks()
    {
        MountScopePanel(_selectedId != null);
        _ticks.Children.Clear();
        // After the clear the placeholder is never present, so with no projects it becomes the
        // only child of the tick list.
        if (_projects.Count == 0 && !_ticks.Children.Contains(_noProjects))
        {
            _ticks.Children.Add(_noProjects);
        }
        // E.g. a selected agent named Writer gives "PROJECTS · WRITER"; an id matching no row
        // leaves "PROJECTS · ".
        _scopeLabel.Text = _selectedId is null
            ? "PROJECTS"
            : "PROJECTS · " + (_rows.FirstOrDefault(r => r.Id == _selectedId)?.Name ?? "").ToUpperInvariant();
        foreach (var project in _projects)
        {
            var row = new ProjectTickRow(project);
            // Copied to a local so the handler reports this row's project.
            var id = project.Id;
            row.CheckedChanged += ticked =>
            {
                // Reads the selection when the box is toggled; with none selected the change is
                // not reported.
                if (_selectedId is { } agent)
                {
                    ProjectAssignmentChanged?.Invoke(agent, id, ticked);
                }
            };
            _ticks.Children.Add(row);
        }
    }

    /// <summary>
    /// Arranges the page top to bottom from Bounds: header row, then cards or empty state, then the
    /// scope panel beside or beneath the cards.
    /// </summary>
    public override void Layout()
    {
        var left = Bounds.Left + PadX;
        var right = Bounds.Right - PadX;
        var top = Bounds.Top + PadY;

        using (var titleFont = Theme.Current.Typography.Font(18))
        using (var countFont = Theme.Current.Typography.Font(12))
        {
            var titleW = titleFont.MeasureText(_title.Text);
            _title.ArrangeExact(SKRect.Create(left, top, titleW, HeaderHeight));
            // The count sits 8 past the measured title and 4 lower, as a smaller trailing badge.
            _count.ArrangeExact(SKRect.Create(left + titleW + 8, top + 4, countFont.MeasureText(_count.Text) + 4, 18));
        }
        // Right-aligned against the padded edge, 126 wide to match its constructed size.
        _newAgent.ArrangeExact(SKRect.Create(right - 126, top, 126, HeaderHeight));
        top += HeaderHeight + HeaderGap;

        var folded = ScopeFolded;
        // E.g. width 1000 gives right - left = 944 and, unfolded, 944 - 340 - 20 = 584 for the
        // cards; at width 800 it folds and the cards take all 744.
        var contentWidth = folded ? right - left : right - left - ScopeColumn - ColumnGap;
        var contentBottom = Bounds.Bottom - PadY;

        if (_rows.Count == 0)
        {
            // Collapse the scroll so it no longer claims the area the empty state uses.
            _cardScroll.ArrangeExact(SKRect.Empty);
            // The inviting empty state sits centred in the content column.
            var area = right - left;
            // The hint uses the full padded width, capped at 440, so a narrow page still fits it.
            var hintW = Math.Min(area, EmptyHintWidth);
            // Centres the 72-high block below the header, clamped so it never rises above top when
            // space is short.
            var hintTop = top + Math.Max(0, (contentBottom - top - EmptyHintHeight) / 2);
            var hintLeft = left + (area - hintW) / 2;
            _empty.ArrangeExact(SKRect.Create(hintLeft, hintTop, hintW, 44));
            _emptySecondary.ArrangeExact(SKRect.Create(hintLeft, hintTop + 44 + 8, hintW, 20));
        }
        else
        {
            _empty.ArrangeExact(SKRect.Empty);
            _emptySecondary.ArrangeExact(SKRect.Empty);
            // Folded, the scroll gets 74 per row so the scope panel follows right under it; e.g.
            // three rows need 222 unless contentBottom comes first. Unfolded, it fills the column
            // to the bottom.
            var cardsBottom = folded ? Math.Min(contentBottom, top + _rows.Count * 74f) : contentBottom;
            _cardScroll.ArrangeExact(SKRect.Create(left, top, contentWidth, Math.Max(0, cardsBottom - top)));
            if (folded)
            {
                // The scope panel then starts one header gap below the cards.
                top = cardsBottom + HeaderGap;
            }
        }

        if (!_scopeMounted)
        {
            // Without a selection the scope elements are not children, so only the base layout
            // runs.
            base.Layout();
            return;
        }

        var sideLeft = folded ? left : right - ScopeColumn;
        var sideWidth = folded ? Math.Min(right - left, ScopeColumn) : ScopeColumn;
        // Unfolded, the column restarts at the cards' top so both columns align.
        var sideTop = folded ? top : (Bounds.Top + PadY + HeaderHeight + HeaderGap);

        _scopeLabel.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, 16));
        sideTop += 24;
        // One 30-high row per project, at least one row's worth for the placeholder, plus 12 for 6
        // of padding above and below; e.g. 3 projects give 102, none give 42.
        var tickHeight = Math.Max(TickRowHeight, _projects.Count * TickRowHeight) + 12;
        if (_projects.Count == 0)
        {
            _noProjects.ArrangeExact(SKRect.Create(sideLeft + 12, sideTop + 8, sideWidth - 24, 16));
        }
        _tickCard.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, tickHeight));
        _ticks.ArrangeExact(SKRect.Create(sideLeft, sideTop + 6, sideWidth, tickHeight - 12));
        // Gives each tick row the panel width and the fixed row height.
        foreach (var row in _ticks.Children)
        {
            row.Bounds = SKRect.Create(0, 0, sideWidth, TickRowHeight);
        }
        sideTop += tickHeight + 8;

        _manyToMany.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, 48));
        sideTop += 56;

        _globalRule.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, 88));
        _globalIcon.ArrangeExact(SKRect.Create(sideLeft + 12, sideTop + 12, 20, 20));
        // Text starts 26 past the icon's left and keeps 12 clear on the right: 12 + 26 + 12 = 50
        // taken from the width.
        _globalText.ArrangeExact(SKRect.Create(sideLeft + 12 + 26, sideTop + 10, Math.Max(0, sideWidth - 50), 68));

        base.Layout();
    }

    // A flat, unelevated card — the tick list and the callout share it.
    // `Card` is the native surface, so only the background is chosen here.
    sealed class BorderedSurface : Card
    {
        public BorderedSurface()
        {
            CornerRadius = 8;
            Elevated = false;
            Padding = 0;
        }

        /// <summary>
        /// Children are placed by the page's Layout, not by the surface.
        /// </summary>
        public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Manual;

        protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.ControlDisabled;
    }

    // A flat, bordered, unelevated card: glyph + name (+ an off chip) + a scope chip,
    // then the model subline, then the description.
    public sealed class AgentCard : Ixrito.Panel
    {
        readonly ChatAgentRow _row;
        readonly bool _selected;
        readonly Icon _glyph;
        readonly Label _name;
        readonly ScopeChip? _off;
        readonly ScopeChip _scope;
        readonly TextBlock? _summary;
        readonly Label _meta;
        readonly Button _overflow;

        const float GlyphColumn = 28f;
        const float OverflowSize = 20f;

        /// <summary>
        /// The selected flag is fixed for the card's life; the page builds a new card to show a
        /// different selection.
        /// </summary>
        public AgentCard(ChatAgentRow row, bool selected)
        {
            _row = row;
            _selected = selected;
            CornerRadius = 8;
            _glyph = new Icon { Glyph = IconGlyph.ChatBubbles };
            _name = new Label { Text = row.Name, FontSize = 12.5f, Color = row.Enabled ? Theme.Current.Color.Text : Theme.Current.Color.TextMuted };
            if (!row.Enabled)
            {
                // Only disabled agents get this chip; clicking it requests the same toggle as the
                // overflow menu's Turn on.
                _off = new ScopeChip("off", square: true, filled: true);
                _off.Clicked += () => ActionRequested?.Invoke(ChatAgentAction.ToggleEnabled);
            }
            _scope = new ScopeChip(row.Scope);
            // An empty summary adds no child and gives the card the shorter height.
            if (row.Summary.Length > 0)
            {
                _summary = new TextBlock { Text = row.Summary, FontSize = 10.5f, Color = Theme.Current.Color.TextMuted };
            }
            _meta = new Label { Text = row.Meta, FontSize = 10.5f, Color = Theme.Current.Color.TextDisabled };
            _overflow = new Button { Glyph = IconGlyph.MoreHorizontal, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, OverflowSize, OverflowSize) };
            _overflow.Clicked += ShowOverflow;
            Children.Add(_glyph);
            Children.Add(_name);
            if (_off is not null)
            {
                Children.Add(_off);
            }
            Children.Add(_scope);
            if (_summary is not null)
            {
                Children.Add(_summary);
            }
            Children.Add(_meta);
            Children.Add(_overflow);
        }

        public event Action? Clicked;
        public event Action<ChatAgentAction>? ActionRequested;

        // name-line + subline, plus one description line when the agent has one.
        public float PreferredHeight => _summary is not null ? 72f : 54f;

        protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.Surface;

        public override void Layout()
        {
            base.Layout();
            var iLeft = Bounds.Left + 12 + GlyphColumn;
            // Text stops 8 short of the overflow button, which sits 12 in from the right; e.g. a
            // 400-wide card at x 0 leaves text from 40 to 360.
            var rightEdge = Bounds.Right - 12 - OverflowSize - 8;
            var top = Bounds.Top + 10;
            _glyph.ArrangeExact(SKRect.Create(Bounds.Left + 12, top, 20, 20));
            _overflow.ArrangeExact(SKRect.Create(Bounds.Right - 12 - OverflowSize, top, OverflowSize, OverflowSize));
            using (var nameFont = Theme.Current.Typography.Font(12.5f))
            {
                var x = iLeft;
                // Measured at 12.5, the size the label is built with, so the chips follow the name
                // exactly.
                var nameW = nameFont.MeasureText(_name.Text);
                _name.ArrangeExact(SKRect.Create(x, top, nameW, 17));
                x += nameW + 8;
                if (_off is not null)
                {
                    _off.ArrangeExact(SKRect.Create(x, top + 1, _off.MeasuredWidth, 15));
                    x += _off.MeasuredWidth + 6;
                }
                // One scope chip per agent, never one per project.
                _scope.ArrangeExact(SKRect.Create(x, top + 1, _scope.MeasuredWidth, 15));
            }
            top += 20;
            if (_summary is not null)
            {
                _summary.ArrangeExact(SKRect.Create(iLeft, top, Math.Max(0, rightEdge - iLeft), 16));
                top += 19;
            }
            _meta.ArrangeExact(SKRect.Create(iLeft, top, Math.Max(0, rightEdge - iLeft), 14));
            // Keeps position and width but sets the height to PreferredHeight: 54, or 72 with a
            // summary.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, PreferredHeight));
        }

        // The card itself is the select target; the overflow keeps its own click, so a
        // menu opened from there does not also select the row underneath it.
        protected override void OnPointerDown(PointerEvent e)
        {
            base.OnPointerDown(e);
            if (e.Button == PointerButton.Left && !_overflow.Bounds.Contains(e.Position))
            {
                Clicked?.Invoke();
            }
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            // The border is drawn after the base so it lies over the background.
            base.OnDraw(canvas);
            // Selected is indicated by the accent border, not a new surface colour.
            using var stroke = new SKPaint
            {
                Color = _selected ? Theme.Current.Color.Accent : Theme.Current.Color.Border,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                IsAntialias = true,
            };
            canvas.DrawRoundRect(new SKRoundRect(Bounds, CornerRadius), stroke);
        }

        void ShowOverflow()
        {
            // Without a scene there is nowhere to open a menu, so the click does nothing.
            var scene = Scene;
            if (scene is null)
            {
                return;
            }
            var items = new List<MenuItem>
            {
                new() { Text = "Edit" },
                new() { Text = "Duplicate" },
                new() { Text = _row.Enabled ? "Turn off" : "Turn on" },
                new() { Text = "Delete" },
            };
            // Indices follow the list above; reordering the items means reordering these handlers
            // too.
            items[0].Clicked += () => ActionRequested?.Invoke(ChatAgentAction.Edit);
            items[1].Clicked += () => ActionRequested?.Invoke(ChatAgentAction.Duplicate);
            items[2].Clicked += () => ActionRequested?.Invoke(ChatAgentAction.ToggleEnabled);
            items[3].Clicked += () => ActionRequested?.Invoke(ChatAgentAction.Delete);
            // Opens 4 below the button's bottom-left corner.
            scene.OpenContextMenu(items, new SKPoint(_overflow.Bounds.Left, _overflow.Bounds.Bottom + 4));
        }

        public string AgentId => _row.Id;
        public Button OverflowForTest => _overflow;
        public string AgentNameForTest => _name.Text;
        public UiElement? OffChipForTest => _off;
    }

    // A small scope/status chip: the filled square "off" quad and the chip pill
    // (hairline border, muted text, fully round). Measure + paint, as in ChatProjectsPage.
    sealed class ScopeChip : UiElement
    {
        string text;
        bool filled;
        bool square;

        public ScopeChip(string text, bool filled = false, bool square = false)
        {
            this.text = text;
            this.filled = filled;
            this.square = square;
        }

        public event Action? Clicked;

        protected override void OnClick() => Clicked?.Invoke();

        const float PadX = 7f;

        public float MeasuredWidth
        {
            get
            {
                using var font = Theme.Current.Typography.Font(9.5f);
                // Text width plus 7 on each side; e.g. text measuring 20 gives a 34-wide chip.
                return font.MeasureText(text) + PadX * 2;
            }
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            // Square chips get a 3 radius; others use half the height, making a full pill.
            var r = square ? 3f : Bounds.Height / 2;
            if (filled)
            {
                using var fill = new SKPaint { Color = theme.Color.ControlDisabled, IsAntialias = true };
                canvas.DrawRoundRect(new SKRoundRect(Bounds, r), fill);
            }
            using var stroke = new SKPaint { Color = theme.Color.Border, Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
            canvas.DrawRoundRect(new SKRoundRect(Bounds, r), stroke);
            using var font = theme.Typography.Font(9.5f);
            // The stroke paint is reused for the label, switched to a muted fill.
            stroke.Style = SKPaintStyle.Fill;
            stroke.Color = theme.Color.TextMuted;
            // Centred on the chip's middle; the baseline is pushed down 0.36 of the font size so
            // the text sits near the vertical centre.
            canvas.DrawText(text, Bounds.MidX, Bounds.MidY + font.Size * 0.36f, SKTextAlign.Center, font, stroke);
        }
    }

    // One checkbox row per project: the project glyph, its name, and its chat count.
    // Toggling it is how an agent's PROJECTS scope is set (the ticks write that agent's
    // own record), so every mutation starts here.
    sealed class ProjectTickRow : Ixrito.Panel
    {
        readonly CheckBox _box;
        readonly Label _count;

        public CheckBox BoxForTest => _box;

        public ProjectTickRow(ChatAgentProjectTick project)
        {
            _box = new CheckBox { Text = project.Name, IsChecked = project.Ticked, FontSize = 11.5f };
            _box.CheckedChanged += ticked => CheckedChanged?.Invoke(ticked);
            // E.g. 1 gives "1 chat"; 0 or 5 give "0 chats" or "5 chats".
            _count = new Label { Text = $"{project.ChatCount} {(project.ChatCount == 1 ? "chat" : "chats")}", FontSize = 10.5f, Color = Theme.Current.Color.TextDisabled };
            Children.Add(_box);
            Children.Add(_count);
        }

        public event Action<bool>? CheckedChanged;

        public override void Layout()
        {
            using var countFont = Theme.Current.Typography.Font(10.5f);
            // The count is measured at the label's own 10.5 size, plus 4 of slack.
            var countW = countFont.MeasureText(_count.Text) + 4;
            // The box takes what is left after 12 padding each side and the count's width, clamped
            // at zero; box and count are both centred on the row's middle.
            _box.ArrangeExact(SKRect.Create(Bounds.Left + 12, Bounds.MidY - 9, Math.Max(0, Bounds.Width - 24 - countW), 18));
            _count.ArrangeExact(SKRect.Create(Bounds.Right - 12 - countW, Bounds.MidY - 8, countW, 16));
            base.Layout();
        }
    }
}
