/*
 * Builds a two-pane settings screen on a Grid: a searchable category tree in a 216px column and,
 * when the page is wide enough, a content column that shows one category's controls at a time. The
 * constructor creates every control once. MountCategory then swaps which of them are children of
 * the content panel, and Layout, rerun after each state change, positions them with hand-computed
 * rectangles per category. User edits leave through events that a host subscribes to and can drop
 * with ClearHostHandlers, while values come in through setters such as Accounts, ProviderPresets,
 * EnabledGrants and JsonText. Nested card and row classes at the end draw and arrange the
 * individual list items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using Ixrito;

namespace Ixrito.Chat
{
    /// <summary>The Settings surface: category tree on the left, a breadcrumb trail and the
    /// selected category's page on the right.</summary>
    public class ChatSettingsPage : Grid
    {
        /// <summary>
        /// Single source of category order, labels and icons. The tree nodes, the per-category
        /// scroll panels and the breadcrumb label are all built from this array, and each node
        /// carries its category in Tag, which the selection handler reads back. Reordering entries
        /// reorders the tree. A category missing from here would make the breadcrumb lookup in
        /// SelectedCategory throw, because that lookup uses First.
        /// </summary>
        static readonly (ChatSettingsCategory Category, string Label, IconGlyph Glyph)[] Categories =
        {
            (ChatSettingsCategory.Accounts,    "Accounts",        IconGlyph.AddMessageAi),
            (ChatSettingsCategory.Appearance,  "Appearance",      IconGlyph.Brightness),
            (ChatSettingsCategory.Composer,    "Composer",        IconGlyph.Edit),
            (ChatSettingsCategory.AgentsTools, "Agents & tools",  IconGlyph.Toolbox),
            (ChatSettingsCategory.Skills,      "Skills",          IconGlyph.History),
            (ChatSettingsCategory.DataSync,    "Data & sync",     IconGlyph.Save),
            (ChatSettingsCategory.Advanced,    "Advanced",        IconGlyph.Settings),
        };

        /// <summary>
        /// Pixel metrics. Layout gives the content column a width only when Bounds.Width −
        /// TreeWidth − 56 is at least MinContentWidth, so any page narrower than 592px shows the
        /// tree alone.
        /// </summary>
        const float TreeWidth = 216, SearchHeight = 36, ContentPad = 28, MinContentWidth = 320;
        const float EditorMaxWidth = 560, ColumnGap = 24;
        /// <summary>
        /// Agents &amp; tools, Composer, Data &amp; sync and Advanced switch from two side-by-side
        /// columns to one stacked column when the content width falls below AgentsFoldBelow. The
        /// side column is GrantsColumnWidth wide on Agents &amp; tools and SlashColumnWidth wide on
        /// the other three.
        /// </summary>
        const float GrantsColumnWidth = 400, SlashColumnWidth = 360, AgentsFoldBelow = 700;
        const float GrantRowHeight = 30;
        const float EditorFieldsHeight = 314;    // fields row + three capability rows + probe line + field row
        const float ProviderTileHeight = 92;     // badge (18) + name + registration note + padding
        const float TestButtonWidth = 150;
        const float CheckBoxGlyphWidth = 26;
        const float CapabilityFontSize = 13;
        const float CapabilityRowHeight = 30;
        const float BehaviourChromeHeight = 175;

        /// <summary>
        /// Height the Behaviour block needs: a fixed 175px for its labels, controls and gaps, plus
        /// the two hints' current requested heights, each floored at zero. LayoutAppearance
        /// reserves this much below the preview or the scroll, and LayoutBehaviour hides the whole
        /// block when less room than this is left.
        /// </summary>
        float FoldedBehaviourHeight => BehaviourChromeHeight + Math.Max(0, _activityHint.SizeRequest.Height) + Math.Max(0, _motionHint.SizeRequest.Height);

        readonly SearchBox _search;
        readonly TreeView _tree;
        readonly Label _crumbLead;
        readonly Label _crumbCategory;
        readonly Label _crumbNew;
        readonly Label _registerLabel;
        readonly Button _addAccount;
        readonly StackPanel _accountCards;
        readonly ScrollView _accountScroll;
        readonly TextBlock _registerNote;
        readonly SurfaceCard _editor;
        readonly Label _editorTitle;
        readonly Panel _editorRows;
        readonly Label _providerTileLabel;
        readonly Label _probeLine;
        readonly TextBlock _keysNote;
        readonly Label _modeLabel;
        readonly Button _modeManual;
        readonly Button _modeAuto;
        readonly Button _modePlan;
        readonly TextBlock _modeNote;
        readonly Label _approvalsLabel;
        readonly ToggleSwitch _narrate;
        readonly Chip _narratePill;
        readonly TextBlock _narrateNote;
        readonly Label _limitsLabel;
        readonly Label _maxCallsLabel;
        readonly Label _timeoutLabel;
        readonly Label _grantsLabel;
        readonly GrantsCard _grantsCard;
        readonly TextBlock _grantsNote;
        readonly Label _previewLabel;
        readonly Label _fontScaleValue;
        readonly SurfaceCard _previewCard;
        readonly TextBlock _activityHint;
        readonly TextBlock _motionHint;
        readonly Button _sendEnter;
        readonly Button _sendCmdEnter;
        readonly Label _lineHeightValue;
        readonly Label _paragraphValue;
        readonly Label _listItemValue;
        readonly Label _messageValue;
        readonly Separator _behaviourDivider;
        readonly Label _behaviourLabel;
        readonly Label _activityLabel;
        readonly Label _motionLabel;
        readonly Label _providerLabel;
        readonly Label _displayNameLabel;
        readonly Label _baseUrlLabel;
        readonly Label _apiKeyLabel;
        readonly Label _modelLabel;
        readonly Label _promptLabel;
        readonly Separator _editorRule;
        /// <summary>
        /// Written by ShowProbe. Layout uses the pass text colour for the probe line when this is
        /// true and the fail colour when it is false.
        /// </summary>
        bool _probeReachable;

        /// <summary>
        /// The tree pane holds the search box and the tree in grid column 0. _content holds
        /// everything to the right of it, and Layout detaches it when the page is too narrow.
        /// </summary>
        readonly Panel _treePane = new Panel();
        readonly Panel _content = new Panel();
        /// <summary>
        /// Breadcrumb suffix shown only in JSON mode, because it is mounted through JsonElements.
        /// LayoutJson places it just right of the category crumb.
        /// </summary>
        readonly Label _crumbJson = new Label { Text = "› JSON", FontSize = 14, Bounds = SKRect.Create(0, 0, 0, 20) };
        /// <summary>
        /// Kept in the same order as Provider.Items, because ProviderPresets appends to both in one
        /// loop. ApplyProviderSelection relies on that to use a tile index directly as a combo
        /// index.
        /// </summary>
        readonly List<ProviderTile> _providerTiles = new List<ProviderTile>();
        /// <summary>
        /// Catalog rows come first, followed by any contributed rows. SetContributedGrants relies
        /// on this order when it drops everything after the first Catalog.Count rows.
        /// </summary>
        readonly List<GrantRow> _grantRows = new List<GrantRow>();
        /// <summary>
        /// One auto-sized stack per category, each wrapped in its own scroll view in
        /// _categoryScrolls. Only the Appearance stack is filled, by BuildAppearanceRows.
        /// </summary>
        readonly Dictionary<ChatSettingsCategory, StackPanel> _categoryRows = new Dictionary<ChatSettingsCategory, StackPanel>();
        readonly Dictionary<ChatSettingsCategory, ScrollView> _categoryScrolls = new Dictionary<ChatSettingsCategory, ScrollView>();
        /// <summary>
        /// Parallel to _accountCards.Children. The Accounts setter clears and refills both
        /// together, and the ForTest lookups search this list by account id.
        /// </summary>
        readonly List<AccountCard> _cards = new List<AccountCard>();

        public ChatSkillsSection Skills { get; } = new ChatSkillsSection();

        /// <summary>
        /// Construction order matters here. Instance field initializers such as _json, _jsonCard
        /// and the Advanced and Data &amp; sync buttons have already run, so the body can wire
        /// them. The send-key chips must exist before the SendKey setter repaints them, and every
        /// editor field must exist before BuildEditorRows. ApplyMode and then MountCategory run
        /// last, once every element they mount has been created.
        /// </summary>
        public ChatSettingsPage()
        {
            _search = new SearchBox { Placeholder = "Search settings" };
            _tree = new TreeView { RowHeight = 32, FontSize = CapabilityFontSize, Indent = 0 };
            foreach (var (category, label, glyph) in Categories)
                _tree.Nodes.Add(new TreeNode { Text = label, IconGlyph = glyph, Tag = category });
            // Selects the first node (Accounts) before the SelectedNodeChanged handler is
            // attached, so this initial pick does not go through the SelectedCategory setter.
            _tree.SelectedNode = _tree.Nodes[0];
            _tree.SelectedNodeChanged += node =>
            {
                // A null node, or a node without a category tag, leaves the category unchanged.
                // Picking the category that is already selected does nothing, because the setter
                // returns early on equal values.
                if (node?.Tag is ChatSettingsCategory category) SelectedCategory = category;
            };
            ((TextBox)_search).TextChanged += query => FilterCategories(query);

            _crumbLead = new Label { Text = "Settings ›", FontSize = 14 };
            _crumbCategory = new Label { Text = "Accounts", FontSize = 14, Bold = true };
            _crumbNew = new Label { Text = "› New account", FontSize = 14 };

            _registerLabel = SectionLabel("PROVIDER ACCOUNTS");
            _addAccount = new Button { Text = "Add account", Glyph = IconGlyph.Plus, Bounds = SKRect.Create(0, 0, TestButtonWidth, 34) };
            _addAccount.Clicked += () => AddAccountRequested?.Invoke();
            _accountCards = new StackPanel { Spacing = 8, AutoSize = true, StretchCross = true };
            // Account cards stack in an auto-sized panel inside a scroll view, so a long account
            // list scrolls while the register note and the editor beside it stay in place.
            _accountScroll = new ScrollView { Content = _accountCards, ContentInsetRight = 8 };
            // This starting text is the Edit-mode wording. Layout rewrites it on every pass to
            // match the editor mode.
            _registerNote = new TextBlock
            {
                Text = "The selected account becomes active on Save. Spark is built in — name, URL and capabilities are pinned. Agents run against LOCAL endpoints only; the gate is enforcement, not a checkbox.",
                FontSize = 11.5f, LineSpacing = 1.5f,
            };

            ThemeChoice = new SegmentedControl
            {
                Items = { "Dark", "Light", "System" },
                Bounds = SKRect.Create(0, 0, 0, 30),
            };

            // FontScale runs from 0.8 to 1.6 and starts at 1.08. RefreshAppearance shows it as a
            // readout such as 1.08× · 14px body, since 13 × 1.08 = 14.04 and the 0 format rounds
            // that to 14.
            FontScale = new Slider { Minimum = 0.8f, Maximum = 1.6f, Value = 1.08f, Bounds = SKRect.Create(0, 0, 0, 26) };
            _fontScaleValue = new Label { FontSize = 12, Bold = true, Bounds = SKRect.Create(0, 0, 0, 18) };
            // The fourth segment, Custom, is drawn dashed and has no fixed values of its own.
            // Selecting it restores the last custom tuning, as handled in BuildAppearanceRows.
            DensityPreset = new SegmentedControl()
            {
                Items = { "Compact", "Comfortable", "Relaxed", "Custom" },
                Bounds = SKRect.Create(0, 0, 0, 30),
                DashedSegments = { "Custom" },
            };

            // Starts on Standard 720. The ReadingWidth property maps the four segments to 630,
            // 720, 860 and null (Full).
            ReadingWidthChoice = new SegmentedControl
            {
                Items = { "Narrow 630", "Standard 720", "Wide 860", "Full" },
                SelectedIndex = 1,
                Bounds = SKRect.Create(0, 0, 0, 30),
            };

            // The slider ranges bound each density value. The starting values 1.55 / 10 / 6 / 18
            // match the Comfortable numbers listed in the Appearance hint.
            LineHeight = new Slider { Minimum = 1.2f, Maximum = 2.0f, Value = 1.55f, Bounds = SKRect.Create(0, 0, 0, 26) };
            ParagraphSpacing = new Slider { Minimum = 2, Maximum = 24, Value = 10, Bounds = SKRect.Create(0, 0, 0, 26) };
            ListItemSpacing = new Slider { Minimum = 2, Maximum = 16, Value = 6, Bounds = SKRect.Create(0, 0, 0, 26) };
            MessageSpacing = new Slider { Minimum = 6, Maximum = 36, Value = 18, Bounds = SKRect.Create(0, 0, 0, 26) };
            _lineHeightValue = new Label { FontSize = 12, Bounds = SKRect.Create(0, 0, 0, 18) };
            _paragraphValue = new Label { FontSize = 12, Bounds = SKRect.Create(0, 0, 0, 18) };
            _listItemValue = new Label { FontSize = 12, Bounds = SKRect.Create(0, 0, 0, 18) };
            _messageValue = new Label { FontSize = 12, Bounds = SKRect.Create(0, 0, 0, 18) };
            _previewLabel = SectionLabel("PREVIEW — LIVE, USES YOUR SETTINGS");
            Preview = new ChatPreview();
            // The preview card fills its padded interior with the preview. LayoutAppearance
            // decides the size of the card itself.
            _previewCard = new SurfaceCard { ArrangeContent = inner => Preview.ArrangeExact(inner) };
            _previewCard.Children.Add(Preview);

            AgentActivityDefault = new SegmentedControl
            {
                Items = { "Expanded while running", "Always collapsed" },
                Bounds = SKRect.Create(0, 0, 0, 30),
            };
            ReduceMotion = new ToggleSwitch { Text = "Reduce motion", Bounds = SKRect.Create(0, 0, 0, 24) };
            _behaviourDivider = new Separator();
            _behaviourLabel = new Label { Text = "BEHAVIOUR", FontSize = 11 };
            _activityLabel = new Label { Text = "AGENT ACTIVITY", FontSize = 11 };
            _activityHint = Hint("Whether the run block opens itself while the model works. Always collapsed keeps the one-line summary and the pulse — it hides the task rows, never the fact that something is running.");
            _motionLabel = new Label { Text = "MOTION", FontSize = 11 };
            _motionHint = Hint("Stops the activity pulse and the streaming ring; both fall back to a static dot in Accent, so the running state is still stated, it just stops moving. Follows the OS preference on first run and can be overridden here. Text is never animated in the first place.");

            _editorTitle = new Label { FontSize = 15, Bold = true };
            _editorRows = new Panel();
            _editor = new SurfaceCard();
            _editor.Children.Add(_editorTitle);
            _editor.Children.Add(_editorRows);
            // Editor card interior: the title takes the top 22px and the field panel starts 34px
            // down. LayoutEditorFields positions every field inside that panel each time the card
            // is laid out.
            _editor.ArrangeContent = inner =>
            {
                _editorTitle.ArrangeExact(SKRect.Create(inner.Left, inner.Top, inner.Width, 22));
                var rows = SKRect.Create(inner.Left, inner.Top + 34, inner.Width, Math.Max(0, inner.Height - 34));
                _editorRows.ArrangeExact(rows);
                LayoutEditorFields(rows);
            };

            // Provider is the picker used in Edit mode. In Create mode the provider tiles take its
            // place, and ApplyMode mounts one or the other.
            Provider = new ComboBox { Bounds = SKRect.Create(0, 0, 0, 34) };
            _providerLabel = FieldLabel("Provider");
            DisplayName = new TextBox { Placeholder = "Name this account", Bounds = SKRect.Create(0, 0, 0, 34) };
            _displayNameLabel = FieldLabel("Display name");
            _providerTileLabel = FieldLabel("Provider — seeds the URL, the auth style and the capability defaults");
            BaseUrl = new TextBox { Bounds = SKRect.Create(0, 0, 0, 34) };
            _baseUrlLabel = FieldLabel("Base URL");
            _probeLine = new Label { FontSize = 11.5f };
            TestConnection = new Button { Text = "Test connection", Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, TestButtonWidth, 34) };
            TestConnection.Clicked += () => TestConnectionRequested?.Invoke();
            ApiKey = new PasswordBox { Placeholder = "unchanged", Bounds = SKRect.Create(0, 0, 0, 34) };
            _apiKeyLabel = FieldLabel("API key — stored in the macOS keychain, never synced");
            // All four capability checkboxes use CapabilityFontSize. CheckBoxWidth measures each
            // label at the box's own font size to decide where rows wrap, both in
            // LayoutCapabilities and in EditorHeight.
            AgentMode = new CheckBox { Text = "Agent mode (local only)", FontSize = CapabilityFontSize, Bounds = SKRect.Create(0, 0, 0, 22) };
            Tools = new CheckBox { Text = "Tools", FontSize = CapabilityFontSize, Bounds = SKRect.Create(0, 0, 0, 22) };
            InlineImages = new CheckBox { Text = "Inline images", FontSize = CapabilityFontSize, Bounds = SKRect.Create(0, 0, 0, 22) };
            ImageAttach = new CheckBox { Text = "Image attach", FontSize = CapabilityFontSize, Bounds = SKRect.Create(0, 0, 0, 22) };
            DefaultModel = new ComboBox { Bounds = SKRect.Create(0, 0, 0, 34) };
            _modelLabel = FieldLabel("Default model");
            SystemPrompt = new TextBox { Placeholder = "inherit app default", Bounds = SKRect.Create(0, 0, 0, 34) };
            _promptLabel = FieldLabel("System prompt");
            _editorRule = new Separator { Bounds = SKRect.Create(0, 0, 0, 1) };
            // MakeActive, Cancel and the keys note belong to Create mode only. ApplyMode adds and
            // removes them from the editor panel.
            MakeActive = new ToggleSwitch { Text = "Make this the active account", Bounds = SKRect.Create(0, 0, 0, 26) };
            Cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 96, 34) };
            Cancel.Clicked += () => CancelRequested?.Invoke();
            _keysNote = new TextBlock { Text = "Keys never leave this machine · nothing is written until you press Create", FontSize = 11, LineSpacing = 1.4f };
            Save = new Button { Text = "Save", Bounds = SKRect.Create(0, 0, 110, 34) };
            // Save, Cancel and Test connection only raise events. Whatever subscribes to them does
            // the actual work.
            Save.Clicked += () => SaveRequested?.Invoke();
            // Adds the fields both editor modes share. The mode-specific children are added or
            // removed afterwards by ApplyMode.
            BuildEditorRows();

            _modeLabel = SectionLabel("DEFAULT INTERACTION MODE");
            // Each chip raises AgentDefaultsChanged only when its click actually changes
            // DefaultMode.
            _modeManual = ModeChip("manual", ChatInteractionMode.Manual);
            _modeAuto = ModeChip("auto", ChatInteractionMode.Auto);
            _modePlan = ModeChip("plan", ChatInteractionMode.Plan);
            _modeNote = Caption("manual asks per tool call · auto approves everything · plan proposes the run first. New sessions start here; the footer mode chip changes it per session.");

            _approvalsLabel = SectionLabel("APPROVALS");
            AutoApproveReadOnly = Toggle("Auto-approve read-only tools in manual mode", true);
            RememberApprovals = Toggle("Remember approvals for the session (per tool)", false);

            // Permanently on and disabled, so the narration guarantee is visible but cannot be
            // switched off. _narratePill, which ignores hit tests, labels it as always on.
            _narrate = new ToggleSwitch
            {
                Text = "Narrate every tool call", FontSize = 13, IsOn = true, IsEnabled = false,
                Bounds = SKRect.Create(0, 0, 0, 26),
            };
            _narratePill = new Chip
            {
                Text = "always on", FontSize = 10.5f, PillHeight = 20, PaddingX = 8, Filled = false,
                IsHitTestVisible = false,
            };
            _narrateNote = Caption("Narration is the visibility guarantee (NarratedFunction) — it cannot be disabled, only shown here so the contract is discoverable.");

            _limitsLabel = SectionLabel("RUN LIMITS");
            _maxCallsLabel = FieldLabel("Max tool calls per run");
            _timeoutLabel = FieldLabel("Tool timeout (seconds)");
            // LimitBox gives each box a 180×30 size and a TextChanged handler that raises
            // AgentDefaultsChanged.
            MaxToolCalls = LimitBox("50");
            ToolTimeout = LimitBox("120");

            _grantsLabel = SectionLabel("TOOL GRANTS — DEFAULT TOOLSET");
            _grantsCard = new GrantsCard();
            // One row per built-in catalog entry, checked when the grant's DefaultEnabled is true.
            // These rows stay first in _grantRows for the life of the page.
            foreach (var grant in ChatToolPolicy.Catalog)
            {
                var row = new GrantRow(grant);
                row.CheckedChanged += () => AgentDefaultsChanged?.Invoke();
                _grantRows.Add(row);
                _grantsCard.Children.Add(row);
            }
            _grantsNote = Caption("The default toolset for new sessions. Agents narrow it further via their grants — an agent can never widen past this list. Agent mode itself is LOCAL-ONLY (loopback · private range · *.local); enforced in AgentChat.Create, so no toggle exists here.");

            // Every category gets its stack and scroll panel up front, so RowsFor and
            // MountCategory can index both dictionaries for any listed category without checking
            // for a missing key.
            foreach (var cat in Categories)
            {
                var rows = new StackPanel { Spacing = 10, AutoSize = true, StretchCross = true };
                _categoryRows[cat.Category] = rows;
                _categoryScrolls[cat.Category] = new ScrollView { Content = rows, ContentInsetRight = 8 };
            }

            _treePane.Children.Add(_search);
            _treePane.Children.Add(_tree);

            // Two columns (tree, then content) in a single star row. Layout later rewrites both
            // column widths to switch between the split shape and the tree-only shape.
            ColumnSpacing = 0; RowSpacing = 0;
            Columns.Add(GridLength.Pixels(TreeWidth));
            Columns.Add(GridLength.Star(1));
            Rows.Add(GridLength.Star(1));
            Add(_treePane, 0, 0, 1, 1);
            Add(_content, 0, 1, 1, 1);

            // These fields are instance initializers, which C# runs before the constructor body,
            // so the JSON card, editor and minimap already exist here.
            _jsonCard.Children.Add(_json);
            _jsonCard.Children.Add(_minimap);
            // JsonRequested is raised before JsonMode flips, so its handlers run while the
            // Advanced form is still mounted. Setting JsonMode then mounts the JSON panel and
            // relays out.
            _editAsJson.Clicked += () => { JsonRequested?.Invoke(); JsonMode = true; };
            _editAsForm.Clicked += () =>
            {
                // Leaving JSON mode is refused while the last validation says the text cannot be
                // saved. On success the form is remounted first, and only then does JsonAccepted
                // carry the text out.
                if (!JsonCanSave) return;
                JsonMode = false;
                JsonAccepted?.Invoke(_json.Text);
            };
            _formatJson.Clicked += () =>
            {
                // A missing formatter, or one that returns null, leaves the text as it is. A
                // non-null result goes through JsonText, which also refreshes the minimap and the
                // validation state.
                var pretty = JsonFormatter?.Invoke(_json.Text);
                if (pretty != null) JsonText = pretty;
            };

            LogRawTraffic = AdvancedToggle("Log raw requests and responses", false);
            KeepStreamTimings = AdvancedToggle("Keep stream timings in the meta line", true);
            TrustPinnedCertificate = AdvancedToggle("Trust the pinned Spark certificate", true);
            // These Advanced boxes come from LimitBox, so each edit raises AgentDefaultsChanged as
            // well as the AdvancedChanged added here.
            LogLevel = LimitBox("Information"); LogLevel.TextChanged += _ => AdvancedChanged?.Invoke();
            KeepLogsFor = LimitBox("7 days"); KeepLogsFor.TextChanged += _ => AdvancedChanged?.Invoke();
            RequestTimeout = LimitBox("300"); RequestTimeout.TextChanged += _ => AdvancedChanged?.Invoke();
            ServerProbeInterval = LimitBox("30"); ServerProbeInterval.TextChanged += _ => AdvancedChanged?.Invoke();
            _openLogFolder.Clicked += () => OpenLogFolderRequested?.Invoke();
            _copyDiagnostics.Clicked += () => CopyDiagnosticsRequested?.Invoke();
            _resetSettings.Clicked += () => ResetRequested?.Invoke();
            // One toggle per experiment, in the order of AdvancedSettings.Experiments;
            // ExperimentFor relies on that order to map a key to its toggle by index. Only the
            // splitView experiment starts switched on.
            foreach (var experiment in AdvancedSettings.Experiments)
            {
                var toggle = AdvancedToggle(experiment.Label, experiment.Key == "splitView");
                _experimentToggles.Add(toggle);
                _experimentsCard.Children.Add(toggle);
            }
            _experimentsCard.Children.Add(_experimentsNote);
            _resetCard.Children.Add(_resetSettings);
            _resetCard.Children.Add(_resetNote);
            _resetCard.Children.Add(_versionNote);

            // Read-only display of the masked connection string, which ShowConnection fills.
            ConnectionDisplay = LimitBox(""); ConnectionDisplay.IsEnabled = false;
            DataFolder = LimitBox("~/Library/Application Support/Ixrito Chat"); DataFolder.TextChanged += _ => DataSyncChanged?.Invoke();
            KeepSessions = LimitBox("forever"); KeepSessions.TextChanged += _ => DataSyncChanged?.Invoke();
            CacheLimit = LimitBox("2 GB"); CacheLimit.TextChanged += _ => DataSyncChanged?.Invoke();
            // The Grounding switch is the first child of the grounding card. Corpus rows added
            // later by ShowCorpora come after it.
            Grounding = new ToggleSwitch { Text = "Ground answers with toolkit docs", FontSize = CapabilityFontSize, IsOn = true, Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth) };
            Grounding.Toggled += _ => DataSyncChanged?.Invoke();
            SyncToSpark = new ToggleSwitch { Text = "Sync sessions and staged prompts to Spark", FontSize = CapabilityFontSize, IsOn = true, Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth) };
            SyncToSpark.Toggled += _ => DataSyncChanged?.Invoke();
            _groundingCard.Children.Add(Grounding);
            _testConnection.Clicked += () => TestStorageConnectionRequested?.Invoke();
            _clearCache.Clicked += () => ClearCacheRequested?.Invoke();
            _exportSessions.Clicked += () => ExportSessionsRequested?.Invoke();

            // Initial status: the leads read not connected and index stale, with empty detail
            // text.
            ShowStorageStatus("", false);
            ShowIndexStatus("", false);

            // The chips are created before SendKey is assigned, because the SendKey setter
            // repaints both of them.
            _sendEnter = SendKeyChip("Enter sends", "enter");
            _sendCmdEnter = SendKeyChip("Cmd+Enter sends", "cmdEnter");
            SendKey = "enter";
            // Composer boxes also come from LimitBox, so each edit raises AgentDefaultsChanged
            // alongside ComposerChanged.
            MaxLines = LimitBox("8 lines"); MaxLines.TextChanged += _ => ComposerChanged?.Invoke();
            ComposerPlaceholder = LimitBox("Ask anything…"); ComposerPlaceholder.TextChanged += _ => ComposerChanged?.Invoke();
            RestoreDraft = ComposerToggle("Restore the unsent draft when reopening a session", true);
            ParkDraft = ComposerToggle("Park the current draft when restoring a staged prompt", true);
            ShowStage = ComposerCheck("Stage", true);
            ShowAttach = ComposerCheck("Add (attach)", true);
            ShowLinkFolders = ComposerCheck("Link folders", true);
            ShowModelChip = ComposerCheck("Model chip", false);
            ShowDictate = ComposerCheck("Dictate", true);
            SendDictation = ComposerToggle("Send as soon as you let go of Dictate", false);
            OpenDrawerOnSlash = ComposerToggle("Open the drawer as soon as  /  is typed", true);
            // One row per slash command, checked according to its DefaultVisible flag. Toggling a
            // row raises ComposerChanged.
            foreach (var command in SlashCommands.All)
            {
                var row = new SlashCommandRow(command, command.DefaultVisible);
                row.CheckedChanged += () => ComposerChanged?.Invoke();
                _slashRows.Add(row);
                _slashCard.Children.Add(row);
            }

            // The two leading breadcrumbs stay mounted for every category; MountCategory never
            // removes them.
            _content.Children.Add(_crumbLead);
            _content.Children.Add(_crumbCategory);

            // BuildAppearanceRows needs the sliders and readout labels created above. ApplyMode
            // then mounts the mode-specific editor children, and MountCategory fills the content
            // panel for the current category.
            BuildAppearanceRows();
            ApplyMode();
            MountCategory();
        }

        public TextBox DisplayName { get; }
        public ComboBox Provider { get; }
        public Button TestConnection { get; }
        public ToggleSwitch MakeActive { get; }
        public Button Cancel { get; }
        public TextBox BaseUrl { get; }
        public PasswordBox ApiKey { get; }
        public CheckBox AgentMode { get; }
        public CheckBox Tools { get; }
        public CheckBox InlineImages { get; }
        public CheckBox ImageAttach { get; }
        public ComboBox DefaultModel { get; }
        public TextBox SystemPrompt { get; }
        public Button Save { get; }

        public ToggleSwitch AutoApproveReadOnly { get; }
        public ToggleSwitch RememberApprovals { get; }
        public TextBox MaxToolCalls { get; }
        public TextBox ToolTimeout { get; }
        /// <summary>Fires on any change to the default agent toolset (grants list, mode,
        /// run limits).</summary>
        public event Action AgentDefaultsChanged;

        ChatInteractionMode _defaultMode;
        /// <summary>
        /// Setting this repaints the three chips so that exactly one is primary, but raises no
        /// event. Only a chip click also raises AgentDefaultsChanged.
        /// </summary>
        public ChatInteractionMode DefaultMode
        {
            get => _defaultMode;
            set
            {
                _defaultMode = value;
                _modeManual.Variant = value == ChatInteractionMode.Manual ? ButtonVariant.Primary : ButtonVariant.Secondary;
                _modeAuto.Variant = value == ChatInteractionMode.Auto ? ButtonVariant.Primary : ButtonVariant.Secondary;
                _modePlan.Variant = value == ChatInteractionMode.Plan ? ButtonVariant.Primary : ButtonVariant.Secondary;
            }
        }

        /// <summary>Tool names contributed beyond the built-in catalog: replaces any rows
        /// contributed earlier, keeping the catalog rows.</summary>
        public void SetContributedGrants(IReadOnlyList<ChatToolGrant> contributed)
        {
            // ToList takes a snapshot of the rows to drop before the loop edits _grantRows. Every
            // row after the first Catalog.Count rows came from an earlier call. For example, with
            // a catalog of 6 and 2 earlier contributions, rows 7 and 8 are removed and the new
            // list is appended. A contributed name equal to a catalog name gets a second row, and
            // name lookups such as GrantTagForTest find the catalog row first.
            foreach (var row in _grantRows.Skip(ChatToolPolicy.Catalog.Count).ToList())
            {
                _grantRows.Remove(row);
                _grantsCard.Children.Remove(row);
            }
            foreach (var grant in contributed)
            {
                var row = new GrantRow(grant);
                row.CheckedChanged += () => AgentDefaultsChanged?.Invoke();
                _grantRows.Add(row);
                _grantsCard.Children.Add(row);
            }
            // Layout resizes the grants card to the new row count (rows × 30 + 12).
            Layout();
        }

        /// <summary>Tool names the grants UI offers right now.</summary>
        public IReadOnlyList<string> OfferedGrants => _grantRows.Select(r => r.Grant.Name).ToList();

        /// <summary>Test-only map from a grants-panel row to its attribution tag, keyed by tool
        /// name. Null when the name is not offered.</summary>
        public string GrantTagForTest(string tool)
            => _grantRows.FirstOrDefault(r => r.Grant.Name == tool)?.Tag;

        /// <summary>The tooltip (the approval question) of the grants-panel row for a tool name.
        /// Null when the name is not offered.</summary>
        public string GrantQuestionForTest(string tool)
            => _grantRows.FirstOrDefault(r => r.Grant.Name == tool)?.Tooltip;

        /// <summary>Checked grant names, for persistence.</summary>
        public IReadOnlyList<string> EnabledGrants
        {
            // Only offered rows are read, so a name written through the setter that has no row is
            // missing on the next read.
            get => _grantRows.Where(r => r.IsChecked).Select(r => r.Grant.Name).ToList();
            set
            {
                // Every offered row is assigned, so any row whose name is absent from value
                // becomes unchecked, whatever its default.
                foreach (var row in _grantRows) row.IsChecked = value.Contains(row.Grant.Name);
            }
        }

        public ToggleSwitch NarrateForTest => _narrate;
        /// <summary>
        /// Any mode other than Auto or Plan reports the manual chip.
        /// </summary>
        public SKRect ModeChipBoundsForTest(ChatInteractionMode mode) => mode switch
        {
            ChatInteractionMode.Auto => _modeAuto.Bounds,
            ChatInteractionMode.Plan => _modePlan.Bounds,
            _ => _modeManual.Bounds,
        };
        public ButtonVariant ModeChipVariantForTest(ChatInteractionMode mode) => mode switch
        {
            ChatInteractionMode.Auto => _modeAuto.Variant,
            ChatInteractionMode.Plan => _modePlan.Variant,
            _ => _modeManual.Variant,
        };
        public SKRect GrantCheckBoundsForTest(string name)
            => _grantRows.FirstOrDefault(r => r.Grant.Name == name)?.CheckBounds ?? SKRect.Empty;
        public SKRect GrantsCardBoundsForTest => _grantsCard.Bounds;
        /// <summary>
        /// Throws for a category that is not in Categories, because both dictionaries are filled
        /// from that array.
        /// </summary>
        public StackPanel RowsFor(ChatSettingsCategory category) => _categoryRows[category];

        /// <summary>The content column's width choice: Narrow 630, Standard 720, Wide 860 or Full.</summary>
        public SegmentedControl ReadingWidthChoice { get; }

        /// <summary>Null means Full; any other value snaps to the nearest choice.</summary>
        public float? ReadingWidth
        {
            // Index 3, and any other index such as −1 for no selection, reads as null (Full).
            get => ReadingWidthChoice.SelectedIndex switch
            {
                0 => 630, 1 => 720, 2 => 860, _ => null,
            };
            set
            {
                // Null selects Full. Otherwise the nearest of 630, 720 and 860 wins, and ties go
                // to the narrower option because only a strictly closer choice replaces the
                // current best. For example, 800 is 170, 80 and 60 away, so it selects Wide 860;
                // 675 is 45 from both 630 and 720, so it selects Narrow 630. A non-null value
                // never selects Full.
                if (value is not float w) { ReadingWidthChoice.SelectedIndex = 3; return; }
                float[] snaps = { 630, 720, 860 };
                int best = 0;
                for (int i = 1; i < snaps.Length; i++)
                    if (Math.Abs(snaps[i] - w) < Math.Abs(snaps[best] - w)) best = i;
                ReadingWidthChoice.SelectedIndex = best;
            }
        }

        public SegmentedControl AgentActivityDefault { get; }
        public ToggleSwitch ReduceMotion { get; }

        public bool ExpandActivityWhileRunning
        {
            // Index 0 is Expanded while running. Index 1, and any other index, reads as collapsed.
            get => AgentActivityDefault.SelectedIndex == 0;
            set => AgentActivityDefault.SelectedIndex = value ? 0 : 1;
        }

        public ChatPreview Preview { get; }
        public SegmentedControl ThemeChoice { get; }
        public Slider FontScale { get; }
        public SegmentedControl DensityPreset { get; }
        public Slider LineHeight { get; }
        public Slider ParagraphSpacing { get; }
        public Slider ListItemSpacing { get; }
        public Slider MessageSpacing { get; }

        /// <summary>
        /// Writes all four sliders while _applyingDensity is set, so each slider's ValueChanged
        /// handler skips RefreshAppearance until every value is in place. Without the flag, a
        /// switch from Compact to Relaxed (1.4/6/4/12 to 1.7/14/8/24, as the hint lists them) would
        /// refresh after the first slider, see 1.7/6/4/12, classify that mix as Custom and store it
        /// as the last custom density. The finally block clears the flag even if a setter throws.
        /// </summary>
        void ApplyDensity(ChatDensity density)
        {
            _applyingDensity = true;
            try
            {
                LineHeight.Value = density.LineHeight;
                ParagraphSpacing.Value = density.ParagraphSpacing;
                ListItemSpacing.Value = density.ListItemSpacing;
                MessageSpacing.Value = density.MessageSpacing;
            }
            finally { _applyingDensity = false; }
        }

        /// <summary>Reads live slider state, so it always reflects what Save would persist.</summary>
        public ChatDensity CurrentDensity => new ChatDensity(
            LineHeight.Value, ParagraphSpacing.Value, ListItemSpacing.Value, MessageSpacing.Value);

        /// <param name="fromPreset">True when the preset chip already shows the right segment,
        /// so it is not re-selected from the slider values.</param>
        public void RefreshAppearance(bool fromPreset = false)
        {
            // Any values that ChatDensity names Custom are remembered here, so the Custom segment
            // can later restore exactly what the user tuned.
            var density = CurrentDensity;
            if (density.PresetName == "Custom") _lastCustomDensity = density;
            // Readout example: a FontScale of 1.25 gives 1.25× · 16px body, since 13 × 1.25 =
            // 16.25 and the 0 format rounds that to 16.
            _fontScaleValue.Text = $"{FontScale.Value:0.00}× · {CapabilityFontSize * FontScale.Value:0}px body";
            _lineHeightValue.Text = $"{density.LineHeight:0.00}";
            _paragraphValue.Text = $"{density.ParagraphSpacing:0}px";
            _listItemValue.Text = $"{density.ListItemSpacing:0}px";
            _messageValue.Text = $"{density.MessageSpacing:0}px";
            if (!fromPreset)
            {
                // Any preset name other than the three listed maps to index 3, Custom. The index
                // is assigned only when it differs, so a chip that is already correct is not
                // reselected.
                int index = density.PresetName switch
                {
                    "Compact" => 0, "Comfortable" => 1, "Relaxed" => 2, _ => 3,
                };
                if (DensityPreset.SelectedIndex != index) DensityPreset.SelectedIndex = index;
            }
            // The preview receives the new density and scale before Layout runs, so the card
            // height measured in LayoutAppearance reflects the new settings.
            Preview.Density = density;
            Preview.FontScale = FontScale.Value;
            Layout();       // the preview card's height tracks its own measured content
            AppearanceChanged?.Invoke();
        }

        /// <summary>
        /// Math.Max turns −1 (no selection) into the first item.
        /// </summary>
        public string PresetChipForTest => DensityPreset.Items[Math.Max(0, DensityPreset.SelectedIndex)];
        public string FontScaleReadoutForTest => _fontScaleValue.Text;
        public IReadOnlyList<string> DensityReadoutsForTest
            => new[] { _lineHeightValue.Text, _paragraphValue.Text, _listItemValue.Text, _messageValue.Text };
        public SKRect PreviewBoundsForTest => _previewCard.Bounds;
        public float BehaviourBottomForTest => _motionHint.Bounds.Bottom;   // hint is column-final
        public SKRect TreeBoundsForTest => _tree.Bounds;

        public event Action AddAccountRequested;
        public event Action<string> RemoveAccountRequested;
        public event Action<string> AccountSelected;
        public event Action SaveRequested;
        public event Action CancelRequested;
        public event Action TestConnectionRequested;
        public event Action<string> ProviderPicked;
        public event Action AppearanceChanged;

        ChatSettingsCategory _category;
        public ChatSettingsCategory SelectedCategory
        {
            get => _category;
            set
            {
                // Reselecting the current category does nothing. A change clears JSON mode through
                // the field rather than the JsonMode setter, so MountCategory runs only once here.
                // The tree selection is updated only when it differs, which stops a tree click and
                // this setter from calling each other in a loop.
                if (_category == value) return;
                _category = value;
                _jsonMode = false;
                // The node can be missing while a search has filtered it out. In that case the
                // tree keeps its current selection while the content switches.
                var node = _tree.Nodes.FirstOrDefault(n => n.Tag is ChatSettingsCategory c && c == value);
                if (node != null && _tree.SelectedNode != node) _tree.SelectedNode = node;
                // The breadcrumb label is looked up in Categories, so any category assigned here
                // must appear there or First throws.
                _crumbCategory.Text = Categories.First(c => c.Category == value).Label;
                MountCategory();
                Layout();
            }
        }

        public IReadOnlyList<ChatAccountRow> Accounts
        {
            set
            {
                // Replaces every card with a fresh one per row, in the order given. Each card's
                // handlers capture the row's Id, so clicks and removals report ids rather than
                // cards. ApplySelection then marks the card whose id matches SelectedAccountId, so
                // the selection survives a refresh as long as that id is still present. An empty
                // list leaves no cards and nothing selected.
                _cards.Clear();
                _accountCards.Children.Clear();
                foreach (var row in value)
                {
                    var card = new AccountCard(row);
                    card.Clicked += () => AccountSelected?.Invoke(row.Id);
                    card.RemoveClicked += () => RemoveAccountRequested?.Invoke(row.Id);
                    _cards.Add(card);
                    _accountCards.Children.Add(card);
                }
                ApplySelection();
            }
        }

        string _selectedAccountId;
        public string SelectedAccountId
        {
            get => _selectedAccountId;
            // An id that matches no card leaves every card unselected. The id is stored as given,
            // including null.
            set { _selectedAccountId = value; ApplySelection(); }
        }

        ChatAccountEditorMode _mode;
        public ChatAccountEditorMode Mode
        {
            get => _mode;
            set
            {
                // Equal values return early. A change re-mounts the editor's mode-specific
                // children and relays out, which also switches the register note, the Add account
                // button variant and the New account breadcrumb.
                if (_mode == value) return;
                _mode = value;
                ApplyMode();
                Layout();
            }
        }

        public IReadOnlyList<ChatProviderPreset> ProviderPresets
        {
            set
            {
                // Removes the previous tiles from the editor and clears the combo, then appends
                // one tile and one combo item per preset, in the same order. The new tiles are
                // added regardless of mode; ApplyMode afterwards removes them again in Edit mode,
                // so it must run after the loop. ApplyProviderSelection re-highlights the tile
                // matching the stored provider id, which may now match nothing.
                foreach (var tile in _providerTiles) _editorRows.Children.Remove(tile);
                _providerTiles.Clear();
                Provider.Items.Clear();
                foreach (var preset in value)
                {
                    var tile = new ProviderTile(preset);
                    // Picking a tile goes through SelectedProviderId, which raises ProviderPicked
                    // only when the id actually changes.
                    tile.Picked += () => SelectedProviderId = preset.Id;
                    _providerTiles.Add(tile);
                    _editorRows.Children.Add(tile);
                    Provider.Items.Add(preset.Name);
                }
                ApplyProviderSelection();
                ApplyMode();
            }
        }

        string _selectedProviderId;
        public string SelectedProviderId
        {
            get => _selectedProviderId;
            set
            {
                // ApplyProviderSelection runs even when the id is unchanged. ProviderPicked is
                // raised only for a change to a non-null id, so clearing the pick with null raises
                // nothing.
                var changed = _selectedProviderId != value;
                _selectedProviderId = value;
                ApplyProviderSelection();
                if (changed && value != null) ProviderPicked?.Invoke(value);
            }
        }

        /// <summary>One connection-test result, shown under the API key field.</summary>
        public void ShowProbe(string text, bool reachable)
        {
            // Empty text hides the probe line: LayoutEditorFields gives it empty bounds, and
            // EditorHeight drops the extra 24px it reserves while the line has text.
            _probeLine.Text = text;
            _probeReachable = reachable;
            Layout();
        }

        public string EditorTitle { get => _editorTitle.Text; set => _editorTitle.Text = value; }

        /// <summary>Test-facing: what currently occupies the content column.</summary>
        public IReadOnlyList<UiElement> ContentChildrenForTest => _content.Children;

        /// <summary>The cards as they currently sit in the left pane.</summary>
        public IReadOnlyList<ChatAccountRow> AccountRowsForTest => _cards.Select(c => c.Row).ToList();
        public IReadOnlyList<string> AccountIdsForTest => _cards.Select(c => c.Row.Id).ToList();
        /// <summary>
        /// Null when no card is selected.
        /// </summary>
        public string SelectedCardForTest => _cards.FirstOrDefault(c => c.IsSelected)?.Row.Id;

        /// <summary>
        /// The breadcrumb trail built from the same state <see cref="Layout"/> gates on, so the
        /// two cannot disagree: "› New account" only while creating on the Accounts page.
        /// </summary>
        public string CrumbForTest
            => _mode == ChatAccountEditorMode.Create && _category == ChatSettingsCategory.Accounts
                ? $"{_crumbLead.Text} {_crumbCategory.Text} {_crumbNew.Text}"
                : $"{_crumbLead.Text} {_crumbCategory.Text}";

        /// <summary>The editor card's laid-out rect.</summary>
        public SKRect EditorBoundsForTest => _editor.Bounds;

        /// <summary>The editor card itself.</summary>
        public UiElement EditorCardForTest => _editor;

        /// <summary>
        /// Goes through the card's guarded press, so a built-in account whose remove button is
        /// disabled raises nothing.
        /// </summary>
        public void RemoveForTest(string id) => _cards.FirstOrDefault(c => c.Row.Id == id)?.PressRemoveForTest();
        public (bool IsEnabled, string Tooltip) RemoveAffordanceForTest(string id)
        {
            var card = _cards.FirstOrDefault(c => c.Row.Id == id);
            // Returns (false, null) for an unknown id.
            return card == null ? default : card.RemoveAffordanceForTest;
        }

        public IReadOnlyList<string> CategoryLabelsForTest => _tree.Nodes.Select(n => n.Text).ToList();
        public ChatSettingsCategory? TreeSelectionForTest => _tree.SelectedNode?.Tag as ChatSettingsCategory?;

        public void SearchForTest(string query) => _search.Text = query;
        public SearchBox SearchBoxForTest => _search;
        public SKRect AccountCardBoundsForTest(string id)
            => _cards.FirstOrDefault(c => c.Row.Id == id)?.Bounds ?? SKRect.Empty;
        public SKRect AddAccountBoundsForTest => _addAccount.Bounds;
        public string ChipForTest(string id) => _cards.FirstOrDefault(c => c.Row.Id == id)?.ChipForTest ?? "";
        public bool DeleteEnabledForTest(string id) => _cards.FirstOrDefault(c => c.Row.Id == id)?.DeleteEnabledForTest ?? false;
        public string PrimaryLabelForTest => Save.Text;
        /// <summary>
        /// Counts only tiles currently mounted in the editor, so the list is empty in Edit mode.
        /// </summary>
        public IReadOnlyList<SKRect> ProviderTileBoundsForTest
            => _providerTiles.Where(t => _editorRows.Children.Contains(t)).Select(t => t.Bounds).ToList();
        public IReadOnlyList<UiElement> EditorChildrenForTest => _editorRows.Children;
        public string PickedProviderForTest => _selectedProviderId;
        public SKRect ProbeBoundsForTest => _probeLine.Bounds;
        public string ProbeTextForTest => _probeLine.Text;
        public SKRect KeysNoteBoundsForTest => _keysNote.Bounds;
        public string RegisterNoteForTest => _registerNote.Text;
        /// <summary>Name and note bounds of the mounted provider tiles.</summary>
        public IReadOnlyList<SKRect> ProviderNameBoundsForTest
            => _providerTiles.Where(t => _editorRows.Children.Contains(t)).Select(t => t.NameBounds).ToList();
        public IReadOnlyList<SKRect> ProviderNoteBoundsForTest
            => _providerTiles.Where(t => _editorRows.Children.Contains(t)).Select(t => t.NoteBounds).ToList();

        void FilterCategories(string query)
        {
            // Rebuilds the node list from Categories, keeping each label that contains the trimmed
            // query case-insensitively, plus the current category. For example, typing sync while
            // on Accounts leaves Accounts and Data & sync. A query of only spaces trims to empty
            // and restores all seven nodes. Because the current category always survives, the
            // reselect below always finds a node, and the category setter sees no change.
            var needle = query.Trim();
            _tree.Nodes.Clear();
            foreach (var (category, label, glyph) in Categories)
            {
                // The page a search lands on never disappears mid-keystroke.
                if (needle.Length > 0 && category != _category
                    && !label.Contains(needle, StringComparison.OrdinalIgnoreCase)) continue;
                _tree.Nodes.Add(new TreeNode { Text = label, IconGlyph = glyph, Tag = category });
            }
            _tree.SelectedNode = _tree.Nodes.FirstOrDefault(n => n.Tag is ChatSettingsCategory c && c == _category);
            Layout();
        }

        void ApplySelection()
        {
            // Compares each card's id with SelectedAccountId. Setting IsSelected also recomputes
            // the card's chip as editing, active or blank.
            foreach (var card in _cards) card.IsSelected = card.Row.Id == SelectedAccountId;
        }

        void BuildAppearanceRows()
        {
            // Fills the Appearance stack from top to bottom and then wires the change events. It
            // ends with RefreshAppearance(fromPreset: true), so the readouts show the starting
            // values without moving the preset chip.
            var rows = _categoryRows[ChatSettingsCategory.Appearance];
            rows.Children.Add(SectionLabel("THEME"));
            rows.Children.Add(ThemeChoice);
            rows.Children.Add(Hint("JetBrains dark / light presets from the toolkit. System follows macOS appearance."));
            rows.Children.Add(SectionLabel("FONT SIZE"));
            rows.Children.Add(FontScale);
            rows.Children.Add(_fontScaleValue);
            rows.Children.Add(Hint("FontScale multiplies the whole ramp. Chrome (rail, footer, headers) does not scale."));
            rows.Children.Add(SectionLabel("READING WIDTH"));
            rows.Children.Add(ReadingWidthChoice);
            rows.Children.Add(Hint("The content column, centred in the pane and scaled by FontScale. This is the control that actually fixes a cramped maximised window — the density sliders cannot, because the problem is line length, not leading. Full is an escape hatch for side-by-side diffs, not a default."));
            rows.Children.Add(SectionLabel("TRANSCRIPT DENSITY"));
            rows.Children.Add(DensityPreset);
            rows.Children.Add(SliderRow("Line height", LineHeight, _lineHeightValue));
            rows.Children.Add(SliderRow("Paragraph spacing", ParagraphSpacing, _paragraphValue));
            rows.Children.Add(SliderRow("List item spacing", ListItemSpacing, _listItemValue));
            rows.Children.Add(SliderRow("Message spacing", MessageSpacing, _messageValue));
            rows.Children.Add(Hint("The presets set all four; moving any slider switches the preset chip to Custom. Compact = 1.4 / 6 / 4 / 12 · Comfortable = 1.55 / 10 / 6 / 18 · Relaxed = 1.7 / 14 / 8 / 24."));

            // Theme, reading width, agent activity and reduce motion only raise AppearanceChanged.
            // They neither touch the preview nor relayout the page.
            ThemeChoice.SelectionChanged += _ => AppearanceChanged?.Invoke();
            ReadingWidthChoice.SelectionChanged += _ => AppearanceChanged?.Invoke();
            AgentActivityDefault.SelectionChanged += _ => AppearanceChanged?.Invoke();
            ReduceMotion.Toggled += _ => AppearanceChanged?.Invoke();
            DensityPreset.SelectionChanged += index =>
            {
                // Ignored while ApplyDensity is writing the sliders, and for out-of-range indices
                // such as −1 when nothing is selected.
                if (_applyingDensity || index < 0 || index >= DensityPreset.Items.Count) return;
                // Preset returns null for a segment that has no fixed values, which here is
                // Custom.
                var densityPreset = ChatDensity.Preset(DensityPreset.Items[index]);
                if (densityPreset == null)
                {
                    // Custom restores the last custom tuning; with nothing tuned yet, the
                    // current values stay.
                    if (_lastCustomDensity is { } last)
                    {
                        ApplyDensity(last);
                        RefreshAppearance(fromPreset: true);
                    }
                    else RefreshAppearance();
                    return;
                }
                // A named preset writes all four sliders, then refreshes with fromPreset true
                // because the chip already shows the chosen segment.
                ApplyDensity(densityPreset);
                RefreshAppearance(fromPreset: true);
            };
            // Any slider move outside ApplyDensity refreshes with fromPreset false, so the chip
            // follows the values: a tweak that matches no preset switches it to Custom. FontScale
            // is included so its readout and the preview update, although it is not part of the
            // density.
            foreach (var slider in new[] { LineHeight, ParagraphSpacing, ListItemSpacing, MessageSpacing, FontScale })
                slider.ValueChanged += _ =>
                {
                    if (!_applyingDensity) RefreshAppearance();
                };
            RefreshAppearance(fromPreset: true);
        }

        /// <summary>
        /// Hints use 11.5pt text in the muted colour. Captions, below, use 10.5pt in the disabled
        /// colour.
        /// </summary>
        static TextBlock Hint(string text) => new TextBlock { Text = text, FontSize = 11.5f, Color = Theme.Current.Color.TextMuted, LineSpacing = 1.5f };

        static UiElement SliderRow(string label, Slider slider, Label value)
            => new DensitySliderRow(label, slider, value);

        void BuildEditorRows()
        {
            // Adds the 18 fields shared by both editor modes. Their positions come from
            // LayoutEditorFields, not from this order.
            foreach (var child in new UiElement[] { _displayNameLabel, DisplayName, _baseUrlLabel, BaseUrl, TestConnection, _apiKeyLabel, ApiKey, _probeLine, AgentMode, Tools, InlineImages, ImageAttach, _editorRule, _modelLabel, DefaultModel, _promptLabel, SystemPrompt, Save })
                _editorRows.Children.Add(child);
        }

        /// <summary>Create mounts the provider tiles, Make active, Cancel and the keys note; Edit
        /// mounts the provider picker instead. Toggled here rather than swapping containers, so
        /// every field keeps one identity for the whole life of the page.</summary>
        void ApplyMode()
        {
            bool create = _mode == ChatAccountEditorMode.Create;
            Save.Text = create ? "Create" : "Save";
            _keysNote.Text = create
                ? "Keys never leave this machine · nothing is written until you press Create"
                : "Keys never leave this machine · never synced";

            // Mount only adds a child that is absent, so calling ApplyMode repeatedly never
            // duplicates a tile or field.
            Mount(_editorRows, _providerTileLabel, create);
            foreach (var tile in _providerTiles) Mount(_editorRows, tile, create);
            Mount(_editorRows, _providerLabel, !create);
            Mount(_editorRows, Provider, !create);
            Mount(_editorRows, MakeActive, create);
            Mount(_editorRows, Cancel, create);
            Mount(_editorRows, _keysNote, create);
            // The New account crumb is added to the content panel at most once and stays mounted
            // on every category while creating. Layout gives it empty bounds outside Accounts.
            if (create && !_content.Children.Contains(_crumbNew)) _content.Children.Add(_crumbNew);
            else if (!create) _content.Children.Remove(_crumbNew);
            // The editor border switches to the accent colour while creating.
            _editor.Accented = create;
        }

        static void Mount(Panel host, UiElement child, bool mounted)
        {
            // Adds only when the child is absent, so repeated calls with true keep a single copy.
            if (mounted && !host.Children.Contains(child)) host.Children.Add(child);
            else if (!mounted) host.Children.Remove(child);
        }

        void ApplyProviderSelection()
        {
            // Exactly the tile whose preset id matches is picked, and a null or unknown id unpicks
            // every tile. The combo moves only when a match exists and differs from its current
            // index, so an unknown id leaves the combo's previous selection.
            foreach (var tile in _providerTiles) tile.IsPicked = tile.Preset.Id == _selectedProviderId;
            var index = _providerTiles.FindIndex(t => t.Preset.Id == _selectedProviderId);
            if (index >= 0 && Provider.SelectedIndex != index) Provider.SelectedIndex = index;
        }

        void LayoutEditorFields(SKRect inner)
        {
            if (inner.Width <= 1)
            {
                // Empty bounds before any frame has laid out.
                foreach (var child in _editorRows.Children) child.ArrangeExact(SKRect.Empty);
                return;
            }

            bool create = _mode == ChatAccountEditorMode.Create;
            // Two columns split the interior with a 12px gap. For example, a 424px-wide interior
            // gives two 206px columns, the right one starting 218px in.
            float columnWidth = Math.Max(0, (inner.Width - 12) / 2);
            float right = inner.Left + columnWidth + 12;
            float y = inner.Top;

            if (create)
            {
                _providerTileLabel.ArrangeExact(SKRect.Create(inner.Left, y, inner.Width, 16));
                y += 22;
                const float tileGap = 10;
                // The tiles share one row and divide the width left after the 10px gaps. For
                // example, 424px and 3 tiles give (424 − 20) / 3 ≈ 134.7px each. With no presets
                // the width is 0, so nothing is divided by zero.
                float tileWidth = _providerTiles.Count > 0 ? Math.Max(0, (inner.Width - tileGap * (_providerTiles.Count - 1)) / _providerTiles.Count) : 0;
                float tileX = inner.Left;
                foreach (var tile in _providerTiles)
                {
                    tile.ArrangeExact(SKRect.Create(tileX, y, tileWidth, ProviderTileHeight));
                    tileX += tileWidth + tileGap;
                }
                y += ProviderTileHeight + 16;

                _displayNameLabel.ArrangeExact(SKRect.Create(inner.Left, y, columnWidth, 16));
                _baseUrlLabel.ArrangeExact(SKRect.Create(right, y, columnWidth, 16));
                y += 20;
                DisplayName.ArrangeExact(SKRect.Create(inner.Left, y, columnWidth, 34));
                BaseUrl.ArrangeExact(SKRect.Create(right, y, columnWidth, 34));
                // The other mode's fields get empty bounds, so they keep no stale rectangle from a
                // previous mode.
                Provider.ArrangeExact(SKRect.Empty);
                _providerLabel.ArrangeExact(SKRect.Empty);
                y += 46;
            }
            else
            {
                _providerLabel.ArrangeExact(SKRect.Create(inner.Left, y, columnWidth, 16));
                _displayNameLabel.ArrangeExact(SKRect.Create(right, y, columnWidth, 16));
                y += 20;
                Provider.ArrangeExact(SKRect.Create(inner.Left, y, columnWidth, 34));
                DisplayName.ArrangeExact(SKRect.Create(right, y, columnWidth, 34));
                y += 46;
                _baseUrlLabel.ArrangeExact(SKRect.Create(inner.Left, y, inner.Width, 16));
                y += 20;
                foreach (var tile in _providerTiles) tile.ArrangeExact(SKRect.Empty);
                _providerTileLabel.ArrangeExact(SKRect.Empty);
                // In Edit mode the base URL leaves 150 + 12px at its right for Test connection on
                // the same row.
                BaseUrl.ArrangeExact(SKRect.Create(inner.Left, y, Math.Max(0, inner.Width - TestButtonWidth - 12), 34));
                y += 46;
            }

            // Test connection is always 150px wide and flush right. In Create mode it sits level
            // with the API key box (20px below the key label); in Edit mode it sits level with the
            // base URL. In Create mode the key box narrows to leave it room.
            float testY = create ? y + 20 : BaseUrl.Bounds.Top;
            TestConnection.ArrangeExact(SKRect.Create(inner.Right - TestButtonWidth, testY, TestButtonWidth, 34));

            _apiKeyLabel.ArrangeExact(SKRect.Create(inner.Left, y, inner.Width, 16));
            y += 20;
            float keyWidth = create ? Math.Max(0, inner.Width - TestButtonWidth - 12) : inner.Width;
            ApiKey.ArrangeExact(SKRect.Create(inner.Left, y, keyWidth, 34));
            y += 46;
            // The probe line takes 16px plus the 24px step only while it has text.
            if (_probeLine.Text.Length > 0)
            {
                _probeLine.ArrangeExact(SKRect.Create(inner.Left, y, inner.Width, 16));
                y += ColumnGap;
            }
            else _probeLine.ArrangeExact(SKRect.Empty);

            // LayoutCapabilities returns the bottom of the last checkbox row, and 12px separates
            // that from the rule.
            y = LayoutCapabilities(inner, y) + 12;

            _editorRule.ArrangeExact(SKRect.Create(inner.Left, y, inner.Width, 1));
            y += 14;
            _modelLabel.ArrangeExact(SKRect.Create(inner.Left, y, columnWidth, 16));
            _promptLabel.ArrangeExact(SKRect.Create(right, y, columnWidth, 16));
            y += 20;
            DefaultModel.ArrangeExact(SKRect.Create(inner.Left, y, columnWidth, 34));
            SystemPrompt.ArrangeExact(SKRect.Create(right, y, columnWidth, 34));
            y += 50;

            if (create)
            {
                // Make active is capped at 280px wide. The Create footer then puts the keys note
                // on the left, with Cancel (96px) and Create (110px) flush right and 10px apart.
                MakeActive.ArrangeExact(SKRect.Create(inner.Left, y, Math.Min(inner.Width, 280), CheckBoxGlyphWidth));
                y += 40;

                const float buttonsWidth = 216;   // Cancel 96 + gap 10 + Save 110
                var keysNoteWidth = Math.Max(0, inner.Width - buttonsWidth - 16);
                // Uses Arrange rather than ArrangeExact so the note can wrap within its width; its
                // height is at least 16px.
                _keysNote.Arrange(SKRect.Create(inner.Left, y + 2, keysNoteWidth, Math.Max(16, _keysNote.SizeRequest.Height)));
                Cancel.ArrangeExact(SKRect.Create(inner.Right - 110 - 106, y, 96, 34));
                Save.ArrangeExact(SKRect.Create(inner.Right - 110, y, 110, 34));
            }
            else
            {
                // Edit mode has only Save in the footer, so the Create-only controls get empty
                // bounds.
                MakeActive.ArrangeExact(SKRect.Empty);
                Cancel.ArrangeExact(SKRect.Empty);
                _keysNote.ArrangeExact(SKRect.Empty);
                Save.ArrangeExact(SKRect.Create(inner.Right - 110, y, 110, 34));
            }
        }

        float LayoutCapabilities(SKRect inner, float top)
        {
            // Flows the four capability checkboxes left to right with 18px gaps, starting a new
            // 30px row when the next box would pass the right edge. A box is never wrapped while
            // it is first in its row, so one wider than the interior still gets its own row
            // instead of wrapping forever. Returns the last row's top plus the 22px box height.
            float x = inner.Left, y = top;
            foreach (var box in new[] { AgentMode, Tools, InlineImages, ImageAttach })
            {
                float width = CheckBoxWidth(box);
                if (x > inner.Left && x + width > inner.Right) { x = inner.Left; y += CapabilityRowHeight; }
                box.ArrangeExact(SKRect.Create(x, y, width, 22));
                x += width + 18;
            }
            return y + 22;
        }

        static float CheckBoxWidth(CheckBox box)
        {
            // The width is the 26px allowance for the box plus the label measured at the
            // checkbox's own font size. A font is created and disposed on every call.
            using var font = Theme.Current.Typography.Font(box.FontSize);
            return CheckBoxGlyphWidth + font.MeasureText(box.Text);
        }

        static Label FieldLabel(string text)
            => new Label { Text = text, FontSize = 11.5f, Color = Theme.Current.Color.TextMuted, Bounds = SKRect.Create(0, 0, 0, 16) };

        static Label SectionLabel(string text)
            => new Label { Text = text, FontSize = 11, Color = Theme.Current.Color.TextMuted, Bounds = SKRect.Create(0, 0, 0, 16) };

        static TextBlock Caption(string text)
            => new TextBlock { Text = text, FontSize = 10.5f, Color = Theme.Current.Color.TextDisabled, LineSpacing = 1.5f };

        Button ModeChip(string text, ChatInteractionMode mode)
        {
            var button = new Button { Text = text, FontSize = 12 };
            button.Variant = mode == ChatInteractionMode.Manual ? ButtonVariant.Primary : ButtonVariant.Secondary;
            button.Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth);
            button.Clicked += () =>
            {
                // A click on the chip for the mode already selected is ignored, so
                // AgentDefaultsChanged fires only on an actual change.
                if (_defaultMode == mode) return;
                DefaultMode = mode;
                AgentDefaultsChanged?.Invoke();
            };
            return button;
        }

        readonly Label _sendKeyLabel = SectionLabel("SEND KEY");
        readonly TextBlock _sendKeyNote = Caption("The other combination inserts a newline; Shift+Enter always does.");
        readonly Label _entryLabel = SectionLabel("ENTRY");
        readonly Label _maxLinesLabel = FieldLabel("Max height before scroll");
        readonly Label _placeholderLabel = FieldLabel("Placeholder");
        readonly TextBlock _draftNote = Caption("Parking is why text is never destroyed — restoring stages whatever was typed instead of overwriting it.");
        readonly Label _ribbonLabel = SectionLabel("RIBBON BUTTONS");
        readonly TextBlock _ribbonNote = Caption("Add stays greyed for accounts without Image attach, whatever this says.");
        readonly Label _dictationLabel = SectionLabel("DICTATION");
        readonly TextBlock _dictationNote = Caption("Off, the words land in the entry for a look first. Speech is transcribed on this machine; nothing is sent anywhere.");
        readonly Label _slashLabel = SectionLabel("SLASH COMMANDS");
        readonly GrantsCard _slashCard = new GrantsCard();
        readonly List<SlashCommandRow> _slashRows = new List<SlashCommandRow>();
        readonly TextBlock _slashNote = Caption("Unchecked commands stay callable by typing them in full; they just don't appear in the drawer.");

        public event Action JsonRequested;
        public event Action ComposerChanged;

        /// <summary>Both send keys, exposed as buttons so tests can assert which one reads as
        /// active.</summary>
        public Button SendEnterForTest => _sendEnter;
        public Button SendCmdEnterForTest => _sendCmdEnter;
        public UiElement SlashCardForTest => _slashCard;
        public SlashCommandRow SlashRowForTest(string command)
            => _slashRows.First(r => r.Command.Name == command);

        /// <summary>
        /// Parsing lives in ComposerSettings and RetentionSettings; each read passes the current
        /// setting along with the box text.
        /// </summary>
        public int ReadComposerMaxLines(int current) => ComposerSettings.ParseLines(MaxLines.Text, current);
        public int ReadKeepSessionDays(int current) => RetentionSettings.ParseKeepDays(KeepSessions.Text, current);
        public int ReadCacheLimitMb(int current) => RetentionSettings.ParseCacheMb(CacheLimit.Text, current);

        public string ReadLogLevel() => AdvancedSettings.NormaliseLevel(LogLevel.Text);
        /// <summary>
        /// The request timeout and the probe interval are both parsed with 5 and 3600 passed as the
        /// bounds.
        /// </summary>
        public int ReadRequestTimeoutSeconds(int current) => AdvancedSettings.ParseSeconds(RequestTimeout.Text, current, 5, 3600);
        public int ReadServerProbeSeconds(int current) => AdvancedSettings.ParseSeconds(ServerProbeInterval.Text, current, 5, 3600);

        /// <summary>Writes the retention values back into their boxes as display text.</summary>
        public void ShowRetention(int keepDays, int cacheMb)
        {
            KeepSessions.Text = RetentionSettings.DescribeKeep(keepDays);
            CacheLimit.Text = RetentionSettings.DescribeCache(cacheMb);
        }

        Button SendKeyChip(string text, string key)
        {
            var chip = new Button { Text = text, FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, CapabilityRowHeight) };
            chip.Clicked += () =>
            {
                // Clicking the chip that is already active does nothing. Otherwise the chip sets
                // SendKey, which repaints both chips, and raises ComposerChanged.
                if (_sendKey == key) return;
                SendKey = key;
                ComposerChanged?.Invoke();
            };
            return chip;
        }

        /// <summary>
        /// The three toggle factories differ only in the event they raise: AdvancedToggle raises
        /// AdvancedChanged, ComposerToggle raises ComposerChanged and Toggle raises
        /// AgentDefaultsChanged.
        /// </summary>
        ToggleSwitch AdvancedToggle(string text, bool isOn)
        {
            var toggle = new ToggleSwitch { Text = text, FontSize = CapabilityFontSize, IsOn = isOn, Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth) };
            toggle.Toggled += _ => AdvancedChanged?.Invoke();
            return toggle;
        }

        ToggleSwitch ComposerToggle(string text, bool isOn)
        {
            var toggle = new ToggleSwitch { Text = text, FontSize = CapabilityFontSize, IsOn = isOn, Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth) };
            toggle.Toggled += _ => ComposerChanged?.Invoke();
            return toggle;
        }

        CheckBox ComposerCheck(string text, bool isChecked)
        {
            var box = new CheckBox { Text = text, FontSize = CapabilityFontSize, IsChecked = isChecked, Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth) };
            box.CheckedChanged += _ => ComposerChanged?.Invoke();
            return box;
        }

        ToggleSwitch Toggle(string text, bool isOn)
        {
            var toggle = new ToggleSwitch { Text = text, FontSize = CapabilityFontSize, IsOn = isOn, Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth) };
            toggle.Toggled += _ => AgentDefaultsChanged?.Invoke();
            return toggle;
        }

        TextBox LimitBox(string text)
        {
            // Every box made here raises AgentDefaultsChanged on each text change, whichever panel
            // it belongs to; callers add their own panel's event on top.
            var box = new TextBox { Text = text, FontSize = 12, Bounds = SKRect.Create(0, 0, 180, 30) };
            box.TextChanged += _ => AgentDefaultsChanged?.Invoke();
            return box;
        }

        void MountCategory()
        {
            // Removes every category's elements from the content panel, then adds back only those
            // of the current category. The result therefore depends only on _category and
            // _jsonMode, and calling it twice is harmless. The breadcrumbs, and the New account
            // crumb while creating, are not in these lists and stay mounted.
            foreach (var child in new UiElement[] { _registerLabel, _addAccount, _accountScroll, _registerNote, _editor })
                _content.Children.Remove(child);
            foreach (var child in AgentsToolsElements) _content.Children.Remove(child);
            foreach (var child in ComposerElements) _content.Children.Remove(child);
            foreach (var child in DataSyncElements) _content.Children.Remove(child);
            foreach (var child in AdvancedElements) _content.Children.Remove(child);
            foreach (var child in JsonElements) _content.Children.Remove(child);
            _content.Children.Remove(Skills);
            foreach (var scroll in _categoryScrolls.Values) _content.Children.Remove(scroll);
            _content.Children.Remove(_previewLabel);
            _content.Children.Remove(_previewCard);
            foreach (var child in BehaviourChildren) _content.Children.Remove(child);

            if (_category == ChatSettingsCategory.Accounts)
            {
                _content.Children.Add(_registerLabel);
                _content.Children.Add(_addAccount);
                _content.Children.Add(_accountScroll);
                _content.Children.Add(_registerNote);
                _content.Children.Add(_editor);
            }
            else if (_category == ChatSettingsCategory.AgentsTools)
            {
                foreach (var child in AgentsToolsElements) _content.Children.Add(child);
            }
            else if (_category == ChatSettingsCategory.Composer)
            {
                foreach (var child in ComposerElements) _content.Children.Add(child);
            }
            else if (_category == ChatSettingsCategory.Skills)
            {
                _content.Children.Add(Skills);
            }
            else if (_category == ChatSettingsCategory.DataSync)
            {
                foreach (var child in DataSyncElements) _content.Children.Add(child);
            }
            else if (_category == ChatSettingsCategory.Advanced)
            {
                // Advanced shows either the JSON editor or the form, never both, depending on
                // _jsonMode.
                foreach (var child in _jsonMode ? JsonElements : AdvancedElements) _content.Children.Add(child);
            }
            else
            {
                // Of the seven entries in Categories, only Appearance reaches this branch. It
                // mounts its scroll panel plus the preview and the Behaviour block.
                _content.Children.Add(_categoryScrolls[_category]);
                if (_category == ChatSettingsCategory.Appearance)
                {
                    _content.Children.Add(_previewLabel);
                    _content.Children.Add(_previewCard);
                    foreach (var child in BehaviourChildren) _content.Children.Add(child);
                }
            }
        }

        public TextBox MaxLines { get; }
        public TextBox ComposerPlaceholder { get; }
        public ToggleSwitch RestoreDraft { get; }
        public ToggleSwitch ParkDraft { get; }
        public CheckBox ShowStage { get; }
        public CheckBox ShowDictate { get; }
        public ToggleSwitch SendDictation { get; }
        public CheckBox ShowAttach { get; }
        public CheckBox ShowLinkFolders { get; }
        public CheckBox ShowModelChip { get; }
        public ToggleSwitch OpenDrawerOnSlash { get; }

        string _sendKey = "enter";
        public string SendKey
        {
            get => _sendKey;
            set
            {
                // Anything other than cmdEnter, including null, is stored as enter, and exactly
                // one chip is primary afterwards. The setter raises no event; only chip clicks
                // raise ComposerChanged.
                _sendKey = value == "cmdEnter" ? "cmdEnter" : "enter";
                _sendEnter.Variant = _sendKey == "enter" ? ButtonVariant.Primary : ButtonVariant.Secondary;
                _sendCmdEnter.Variant = _sendKey == "cmdEnter" ? ButtonVariant.Primary : ButtonVariant.Secondary;
            }
        }

        /// <summary>
        /// Derived from the current check state of the rows by ComposerSettingsRows.AllowList.
        /// </summary>
        public IReadOnlyList<string> VisibleSlashCommands => ComposerSettingsRows.AllowList(_slashRows);

        public void SetVisibleSlashCommands(IReadOnlyList<string> allowed)
        {
            // Names are matched with ordinal comparison. Each row is checked exactly when its
            // command is in the visible set, so rows for commands outside that set become
            // unchecked.
            var visible = SlashCommands.Visible(allowed).Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
            foreach (var row in _slashRows) row.IsChecked = visible.Contains(row.Command.Name);
        }

        public string JsonText
        {
            get => _json.Text;
            set
            {
                // Null becomes empty text. The minimap mirrors the editor's text, and validation
                // reruns on every assignment, which updates the problem count and the Edit as form
                // button.
                _json.Text = value ?? "";
                _minimap.Text = _json.Text;
                RefreshJsonProblems();
            }
        }
        public Func<string, JsonValidation> JsonValidator { get; set; }
        public Func<string, string> JsonFormatter { get; set; }

        public void ClearHostHandlers()
        {
            // Drops every subscriber of all 20 events the page declares. The page's own wiring
            // from controls to these events stays, and every raise uses ?., so the controls keep
            // working and simply notify nobody. JsonValidator and JsonFormatter are not cleared.
            AgentDefaultsChanged = null;
            AddAccountRequested = null;
            RemoveAccountRequested = null;
            AccountSelected = null;
            SaveRequested = null;
            CancelRequested = null;
            TestConnectionRequested = null;
            ProviderPicked = null;
            AppearanceChanged = null;
            JsonRequested = null;
            JsonAccepted = null;
            ComposerChanged = null;
            AdvancedChanged = null;
            OpenLogFolderRequested = null;
            CopyDiagnosticsRequested = null;
            ResetRequested = null;
            DataSyncChanged = null;
            TestStorageConnectionRequested = null;
            ClearCacheRequested = null;
            ExportSessionsRequested = null;
        }

        /// <summary>
        /// _lastCustomDensity stays null until RefreshAppearance first sees values that ChatDensity
        /// names Custom. _applyingDensity is true only while ApplyDensity runs.
        /// </summary>
        ChatDensity _lastCustomDensity;
        bool _applyingDensity;

        /// <summary>
        /// Starts as Unknown; only RefreshJsonProblems replaces it.
        /// </summary>
        JsonValidation _jsonValidation = JsonValidation.Unknown;
        public JsonValidation JsonValidationResult => _jsonValidation;
        /// <summary>
        /// JsonCanSave gates Edit as form in two places: RefreshJsonProblems uses it to enable the
        /// button, and the button's click handler checks it again.
        /// </summary>
        public bool JsonCanSave => _jsonValidation.CanSave;

        bool _jsonMode;
        public bool JsonMode
        {
            get => _jsonMode;
            set
            {
                // Flipping this remounts the Advanced panel as either JSON or form and relays out.
                // SelectedCategory sets the field back to false directly on any category change.
                if (_jsonMode == value) return;
                _jsonMode = value;
                MountCategory();
                Layout();
            }
        }

        /// <summary>The JSON text, raised when switching back to the form with valid JSON.</summary>
        public event Action<string> JsonAccepted;

        void RefreshJsonProblems()
        {
            // With no validator installed the result is JsonValidation.Unknown, and its CanSave
            // decides whether saving is allowed. Edit as form is enabled exactly when saving is
            // allowed, and otherwise shows a tooltip explaining why it is blocked.
            _jsonValidation = JsonValidator?.Invoke(_json.Text) ?? JsonValidation.Unknown;
            _jsonStatus.ProblemCount = _jsonValidation.ErrorCount;
            _editAsForm.IsEnabled = JsonCanSave;
            _editAsForm.Tooltip = JsonCanSave ? "" : "Fix the problems before switching back";
        }

        /// <summary>
        /// A new array is built on each read, but always over the same element instances, so
        /// MountCategory can remove and add them by identity. The other element lists below work
        /// the same way.
        /// </summary>
        UiElement[] JsonElements => new UiElement[]
        {
            _crumbJson, _jsonCard, _formatJson, _editAsForm, _jsonFileLabel, _jsonScopeLabel,
            _jsonModeLabel, _jsonStatus, _jsonNote,
        };

        // The JSON card: file name, scope and mode in its header, and the editor, minimap
        // and schema status inside it. Edit as form sits beside Format above the card.
        readonly JsonView _json = new JsonView
        {
            ShowLineNumbers = true,
            ShowFolding = true,
            Chromeless = true,             // the card draws the border; a second one nests
            FontSize = 12.5f,
        };
        readonly Minimap _minimap = new Minimap();
        readonly EditorStatusStrip _jsonStatus = new EditorStatusStrip();
        readonly Label _jsonFileLabel = new Label { Text = "settings.json", FontSize = 12.5f, Bold = true, Bounds = SKRect.Create(0, 0, 0, 18) };
        readonly Label _jsonScopeLabel = new Label { Text = "— user scope", FontSize = 12.5f, Bounds = SKRect.Create(0, 0, 0, 18) };
        readonly Label _jsonModeLabel = new Label { Text = "read-write · schema attached", FontSize = 11.5f, Bounds = SKRect.Create(0, 0, 0, 18) };
        readonly ContentCard _jsonCard = new ContentCard();
        readonly Button _formatJson = new Button { Text = "Format", FontSize = 12, Glyph = IconGlyph.Sync, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly Button _editAsForm = new Button { Text = "Edit as form", FontSize = 12, Glyph = IconGlyph.Settings, Variant = ButtonVariant.Primary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly TextBlock _jsonNote = Caption("Unknown keys are flagged by the attached schema, not discarded. Saving invalid JSON is blocked — the status strip turns red and Edit as form stays disabled until it parses.");

        public object SelectedTreeTagForTest => _tree.SelectedNode?.Tag;

        /// <summary>The bounds of a category's tree node, from the tree's own layout.</summary>
        public SKRect TreeNodeBoundsForTest(ChatSettingsCategory category)
            => _tree.BoundsOfNodeForTest(_tree.Nodes.First(n => n.Tag is ChatSettingsCategory c && c == category));
        public JsonView JsonForTest => _json;
        public Panel JsonCardForTest => _jsonCard;
        public Minimap MinimapForTest => _minimap;
        public Button EditAsFormForTest => _editAsForm;
        public Button FormatJsonForTest => _formatJson;
        public EditorStatusStrip JsonStatusForTest => _jsonStatus;

        readonly Label _diagnosticsLabel = SectionLabel("DIAGNOSTICS");
        readonly Label _logLevelLabel = FieldLabel("Log level");
        readonly Label _keepLogsLabel = FieldLabel("Keep logs for");
        readonly Button _openLogFolder = new Button { Text = "Open log folder", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly Button _copyDiagnostics = new Button { Text = "Copy diagnostics", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly TextBlock _rawLoggingNote = Caption("Raw logging writes prompts verbatim to disk — off by default, and it never records API keys.");
        readonly Label _networkLabel = SectionLabel("NETWORK");
        readonly Label _requestTimeoutLabel = FieldLabel("Request timeout (s)");
        readonly Label _probeLabel = FieldLabel("Server probe interval (s)");
        readonly Label _experimentsLabel = SectionLabel("EXPERIMENTS");
        readonly ContentCard _experimentsCard = new ContentCard();
        readonly List<ToggleSwitch> _experimentToggles = new List<ToggleSwitch>();
        readonly TextBlock _experimentsNote = Caption("Experiments can change or disappear between builds.");
        readonly Label _resetLabel = SectionLabel("RESET");
        readonly ContentCard _resetCard = new ContentCard();
        readonly Button _resetSettings = new Button { Text = "Reset settings to defaults", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly TextBlock _resetNote = Caption(AdvancedSettings.ResetCaption);
        readonly TextBlock _versionNote = Caption(AdvancedSettingsVersion.VersionLine());
        readonly Button _editAsJson = new Button { Text = "Edit as JSON", FontSize = 12, Glyph = IconGlyph.Json, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34), Tooltip = "Arrives in AB#2886" };

        /// <summary>Advanced panel: diagnostics, network, experiments and reset.</summary>
        public ToggleSwitch LogRawTraffic { get; }
        public ToggleSwitch KeepStreamTimings { get; }
        public TextBox LogLevel { get; }
        public TextBox KeepLogsFor { get; }
        public TextBox RequestTimeout { get; }
        public TextBox ServerProbeInterval { get; }
        public ToggleSwitch TrustPinnedCertificate { get; }
        /// <summary>The toggle for an experiment key, or null when the key is unknown.</summary>
        public ToggleSwitch ExperimentFor(string key)
        {
            // An experiment's position in AdvancedSettings.Experiments is its toggle's position,
            // because the constructor builds the toggles in that order. An unknown key gives −1
            // and therefore null, and the upper bound check covers any difference in the two
            // counts.
            var index = AdvancedSettings.Experiments.ToList().FindIndex(e => e.Key == key);
            return index < 0 || index >= _experimentToggles.Count ? null : _experimentToggles[index];
        }

        public event Action AdvancedChanged;
        public event Action OpenLogFolderRequested;
        public event Action CopyDiagnosticsRequested;
        public event Action ResetRequested;

        UiElement[] AdvancedElements => new UiElement[]
        {
            _editAsJson, _diagnosticsLabel, LogRawTraffic, KeepStreamTimings, _logLevelLabel,
            _keepLogsLabel, LogLevel, KeepLogsFor, _openLogFolder, _copyDiagnostics,
            _rawLoggingNote, _networkLabel, _requestTimeoutLabel, _probeLabel, RequestTimeout,
            ServerProbeInterval, TrustPinnedCertificate, _experimentsLabel, _experimentsCard,
            _resetLabel, _resetCard,
        };

        public Button EditAsJsonForTest => _editAsJson;
        public Button ResetSettingsForTest => _resetSettings;
        public Button OpenLogFolderForTest => _openLogFolder;
        public Button CopyDiagnosticsForTest => _copyDiagnostics;
        public UiElement ExperimentsCardForTest => _experimentsCard;
        public UiElement ResetCardForTest => _resetCard;
        public string VersionLineForTest => _versionNote.Text;   // updater assertion

        readonly Label _storageLabel = SectionLabel("STORAGE");
        readonly Label _connectionLabel = FieldLabel("DocumentDB connection — stays on this machine, never synced");
        readonly StatusLine _storageStatus = new StatusLine();
        readonly Button _testConnection = new Button { Text = "Test connection", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly Label _folderLabel = FieldLabel("Local data folder");
        readonly TextBlock _folderNote = Caption("Holds staged-prompts.json, session transcripts and cached attachments. API keys live in the macOS keychain, not here.");
        readonly Label _retentionLabel = SectionLabel("RETENTION");
        readonly Label _keepLabel = FieldLabel("Keep sessions for");
        readonly Label _cacheLabel = FieldLabel("Attachment cache limit");
        readonly Button _clearCache = new Button { Text = "Clear attachment cache", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly Button _exportSessions = new Button { Text = "Export all sessions", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34) };
        readonly Label _groundingLabel = SectionLabel("GROUNDING (RAG)");
        readonly ContentCard _groundingCard = new ContentCard();
        readonly List<GroundingCorpusRow> _corpusRows = new List<GroundingCorpusRow>();
        readonly StatusLine _indexStatus = new StatusLine();
        readonly Button _rebuildIndex = new Button { Text = "Rebuild index", FontSize = 12, Variant = ButtonVariant.Secondary, Bounds = SKRect.Create(0, 0, 0, 34), IsEnabled = false, Tooltip = "The grounding index is rebuilt on the Spark, not from the app." };
        readonly Label _sparkLabel = SectionLabel("SPARK SYNC");
        readonly TextBlock _syncNote = Caption(DataSyncPolicy.SyncCaption);

        /// <summary>Data & sync panel. The connection string is shown masked and read-only;
        /// Test connection, Clear cache and Export sessions are raised to the host.</summary>
        public TextBox ConnectionDisplay { get; }
        public TextBox DataFolder { get; }
        public TextBox KeepSessions { get; }
        public TextBox CacheLimit { get; }
        public ToggleSwitch Grounding { get; }
        public ToggleSwitch SyncToSpark { get; }

        public event Action DataSyncChanged;
        public event Action TestStorageConnectionRequested;
        public event Action ClearCacheRequested;
        public event Action ExportSessionsRequested;

        /// <summary>
        /// The box only ever shows the output of DataSyncPolicy.Mask, not the string passed in.
        /// </summary>
        public void ShowConnection(string connection) => ConnectionDisplay.Text = DataSyncPolicy.Mask(connection);

        public void ShowStorageStatus(string text, bool connected)
        {
            // The lead text and the good/bad state follow the flag; the detail text is shown as
            // given.
            _storageStatus.Lead = connected ? "connected" : "not connected";
            _storageStatus.Text = text;
            _storageStatus.IsGood = connected;
        }

        public void ShowIndexStatus(string text, bool current)
        {
            _indexStatus.Lead = current ? "index current" : "index stale";
            _indexStatus.Text = text;
            _indexStatus.IsGood = current;
        }

        public void ShowCorpora(IReadOnlyList<GroundingCorpus> corpora)
        {
            // Replaces only the corpus rows. The Grounding switch, added once in the constructor,
            // stays first in the card. LayoutDataSync sizes the card from the row count on the
            // next layout.
            foreach (var row in _corpusRows) _groundingCard.Children.Remove(row);
            _corpusRows.Clear();
            foreach (var corpus in corpora)
            {
                var row = new GroundingCorpusRow(corpus);
                _corpusRows.Add(row);
                _groundingCard.Children.Add(row);
            }
        }

        public UiElement GroundingCardForTest => _groundingCard;
        public Button TestConnectionForTest => _testConnection;
        public (string Lead, string Text, bool Good) StorageStatusForTest
            => (_storageStatus.Lead, _storageStatus.Text, _storageStatus.IsGood);
        public Button RebuildIndexForTest => _rebuildIndex;
        public Button ClearCacheForTest => _clearCache;
        public Button ExportSessionsForTest => _exportSessions;

        UiElement[] DataSyncElements => new UiElement[]
        {
            _storageLabel, _connectionLabel, ConnectionDisplay, _storageStatus, _testConnection, _folderLabel, DataFolder, _folderNote,
            _retentionLabel, _keepLabel, _cacheLabel, KeepSessions, CacheLimit, _clearCache, _exportSessions,
            _groundingLabel, _groundingCard, _indexStatus, _rebuildIndex, _sparkLabel, SyncToSpark, _syncNote,
        };

        UiElement[] ComposerElements => new UiElement[]
        {
            _sendKeyLabel, _sendEnter, _sendCmdEnter, _sendKeyNote, _entryLabel, _maxLinesLabel, _placeholderLabel, MaxLines, ComposerPlaceholder,
            RestoreDraft, ParkDraft, _draftNote, _ribbonLabel, ShowStage, ShowAttach, ShowLinkFolders, ShowModelChip, ShowDictate, _ribbonNote,
            _dictationLabel, SendDictation, _dictationNote, _slashLabel, _slashCard, OpenDrawerOnSlash, _slashNote,
        };

        UiElement[] AgentsToolsElements => new UiElement[]
        {
            _modeLabel, _modeManual, _modeAuto, _modePlan, _modeNote,
            _approvalsLabel, AutoApproveReadOnly, RememberApprovals,
            _narrate, _narratePill, _narrateNote,
            _limitsLabel, _maxCallsLabel, _timeoutLabel, MaxToolCalls, ToolTimeout,
            _grantsLabel, _grantsCard, _grantsNote,
        };

        public override void Layout()
        {
            // Theme colours and mode-dependent text are reapplied on every pass, so a theme or
            // mode change shows up at the next layout.
            var theme = Theme.Current;
            _crumbLead.Color = theme.Color.TextMuted;
            _crumbCategory.Color = theme.Color.Text;
            _crumbNew.Color = theme.Color.AccentText;
            _tree.SelectionBackground = theme.Color.SurfaceHover;
            _tree.SelectionTextColor = theme.Color.Text;
            _crumbJson.Color = theme.Color.AccentText;
            _keysNote.Color = theme.Color.TextMuted;
            TestConnection.Background = theme.Color.AppBackground;
            Cancel.Background = theme.Color.AppBackground;
            _probeLine.Color = _probeReachable ? theme.Color.StatusPassText : theme.Color.StatusFail;
            _addAccount.Variant = _mode == ChatAccountEditorMode.Create ? ButtonVariant.Secondary : ButtonVariant.Primary;
            _registerLabel.Color = theme.Color.TextMuted;
            _previewLabel.Color = theme.Color.TextMuted;
            _registerNote.Color = theme.Color.TextMuted;
            _registerNote.Text = _mode == ChatAccountEditorMode.Create
                ? "Add account appends an unsaved draft row and selects it. The draft is discarded on Cancel or by deleting the row; nothing is written until you press Create."
                : "The selected account becomes active on Save. Spark is built in — name, URL and capabilities are pinned. Agents run against LOCAL endpoints only; the gate is enforcement, not a checkbox.";
            _editorTitle.Color = theme.Color.Text;

            // Too narrow for the content column: the tree takes the whole width and the
            // content panel is unmounted.
            bool full = Bounds.Width - TreeWidth - 56 >= MinContentWidth;
            // Split threshold: 216 + 56 + 320 = 592px. At 600px the tree keeps its 216px and the
            // content column takes the rest as a star width. At 560px the tree column becomes the
            // star and fills the page, and the content column is zero wide.
            Columns[0] = full ? GridLength.Pixels(TreeWidth) : GridLength.Star(1);
            Columns[1] = full ? GridLength.Star(1) : GridLength.Pixels(0);
            // The content panel is re-added to column 1 when the page widens again.
            if (full && !Children.Contains(_content)) Add(_content, 0, 1, 1, 1);
            else if (!full) Children.Remove(_content);

            // The tree pane is positioned from the resolved column widths. The search box is inset
            // 12px, the tree starts 10px below it and keeps 8px clear at the bottom.
            var columns = ResolvedColumnSizes();
            var treePane = SKRect.Create(Bounds.Left, Bounds.Top, columns[0], Bounds.Height);
            var content = SKRect.Create(Bounds.Left + columns[0], Bounds.Top, columns.Length > 1 ? columns[1] : 0, Bounds.Height);
            _search.ArrangeExact(SKRect.Create(treePane.Left + 12, treePane.Top + 12, Math.Max(0, treePane.Width - ColumnGap), SearchHeight));
            var treeTop = _search.Bounds.Bottom + 10;
            _tree.ArrangeExact(SKRect.Create(treePane.Left + 8, treeTop, Math.Max(0, treePane.Width - 16), Math.Max(0, treePane.Bottom - treeTop - 8)));
            // In tree-only mode nothing in the content column is positioned.
            if (!full) { base.Layout(); return; }

            float left = content.Left + ContentPad;
            float width = Math.Max(0, content.Right - left - ContentPad);
            float y = Bounds.Top + 20;

            // Breadcrumbs: Settings › is 70px wide, the category label starts 76px in and is 92px
            // wide, and New account starts 172px in, only while creating on Accounts. Category
            // bodies start 40px below the crumb row.
            _crumbLead.ArrangeExact(SKRect.Create(left, y, 70, 20));
            _crumbCategory.ArrangeExact(SKRect.Create(left + 76, y, ProviderTileHeight, 20));
            _crumbNew.ArrangeExact(_mode == ChatAccountEditorMode.Create && _category == ChatSettingsCategory.Accounts
                ? SKRect.Create(left + 172, y, Math.Max(0, width - 172), 20) : SKRect.Empty);
            var bodyTop = y + 40;
            // Each category has its own layout method. Advanced chooses between the JSON and form
            // layouts by _jsonMode, matching what MountCategory mounted.
            if (_category == ChatSettingsCategory.Accounts) LayoutAccounts(left, bodyTop, width);
            else if (_category == ChatSettingsCategory.Appearance) LayoutAppearance(left, bodyTop, width);
            else if (_category == ChatSettingsCategory.AgentsTools) LayoutAgentsTools(left, bodyTop, width);
            else if (_category == ChatSettingsCategory.Composer) LayoutComposer(left, bodyTop, width);
            else if (_category == ChatSettingsCategory.Skills) Skills.ArrangeExact(SKRect.Create(left, bodyTop, width, Math.Max(0, Bounds.Bottom - bodyTop - ContentPad)));
            else if (_category == ChatSettingsCategory.DataSync) LayoutDataSync(left, bodyTop, width);
            else if (_category == ChatSettingsCategory.Advanced) { if (_jsonMode) LayoutJson(left, bodyTop, width); else LayoutAdvanced(left, bodyTop, width); }
            else _categoryScrolls[_category].ArrangeExact(SKRect.Create(left, bodyTop, width, Math.Max(0, Bounds.Bottom - bodyTop - ContentPad)));
            base.Layout();
        }

        /// <summary>Agents & tools: run settings on the left, the grants column beside them,
        /// stacked below instead on a narrow pane.</summary>
        void LayoutAgentsTools(float left, float top, float width)
        {
            // Example: at 900px the run column is 900 − 400 − 24 = 476px, with the 400px grants
            // column to its right. At 650px the page folds: both sections take the full width, and
            // the grants section starts 18px below the limit boxes.
            bool folds = width < AgentsFoldBelow;
            float runWidth = folds ? width : Math.Max(0, width - GrantsColumnWidth - ColumnGap);
            float y = top;

            _modeLabel.ArrangeExact(SKRect.Create(left, y, runWidth, 16));
            y += 22;
            float x = left;
            foreach (var button in new[] { _modeManual, _modeAuto, _modePlan })
            {
                // Mode chips take their measured widths and sit 6px apart.
                var chipWidth = button.MeasuredWidth;
                button.ArrangeExact(SKRect.Create(x, y, chipWidth, CheckBoxGlyphWidth));
                x += chipWidth + 6;
            }
            y += 32;
            y = ArrangeCaption(_modeNote, left, y, runWidth) + 14;
            _approvalsLabel.ArrangeExact(SKRect.Create(left, y, runWidth, 16));
            y += 22;
            AutoApproveReadOnly.ArrangeExact(SKRect.Create(left, y, runWidth, CheckBoxGlyphWidth));
            y += 32;
            RememberApprovals.ArrangeExact(SKRect.Create(left, y, runWidth, CheckBoxGlyphWidth));
            y += 32;
            // The pill sits off the toggle text's right edge, measured with the font the toggle
            // paints with, so it always reads as attached.
            _narrate.ArrangeExact(SKRect.Create(left, y, runWidth, CheckBoxGlyphWidth));
            using (var toggleFont = Theme.Current.Typography.Font(_narrate.FontSize))
            {
                // The toggle text's right edge is taken as left + 48 + its measured width, and the
                // pill goes 10px after that. The Min keeps the pill from running past the run
                // column's right edge when the column is narrow.
                float textRight = left + 48 + toggleFont.MeasureText(_narrate.Text) + 10;
                _narratePill.TextColor = _narratePill.BorderColor = Theme.Current.Color.TextMuted;
                _narratePill.ArrangeExact(SKRect.Create(
                    Math.Min(textRight, left + Math.Max(0, runWidth - _narratePill.MeasuredWidth)), y + 3,
                    _narratePill.MeasuredWidth, 20));
            }
            y += 32;
            y = ArrangeCaption(_narrateNote, left, y, runWidth) + 14;
            _limitsLabel.ArrangeExact(SKRect.Create(left, y, runWidth, 16));
            y += 22;
            // The limit boxes split the run column but never exceed 180px each. At 476px that is
            // min(180, 233) = 180.
            float half = Math.Min(180, Math.Max(0, (runWidth - 10) / 2));
            _maxCallsLabel.ArrangeExact(SKRect.Create(left, y, half, 14));
            _timeoutLabel.ArrangeExact(SKRect.Create(left + half + 10, y, half, 14));
            y += 18;
            MaxToolCalls.ArrangeExact(SKRect.Create(left, y, half, 30));
            ToolTimeout.ArrangeExact(SKRect.Create(left + half + 10, y, half, 30));
            y += 30;

            float grantsLeft = folds ? left : left + runWidth + ColumnGap;
            float grantsTop = folds ? y + 18 : top;
            float grantsWidth = folds ? width : GrantsColumnWidth;
            _grantsLabel.ArrangeExact(SKRect.Create(grantsLeft, grantsTop, grantsWidth, 16));
            grantsTop += 22;
            // The card height covers every grant row plus the 6px inset at top and bottom. For
            // example, 8 rows give 8 × 30 + 12 = 252px.
            _grantsCard.ArrangeExact(SKRect.Create(grantsLeft, grantsTop, grantsWidth, _grantRows.Count * GrantRowHeight + 2 * GrantsCard.Inset));
            grantsTop = _grantsCard.Bounds.Bottom + 10;
            ArrangeCaption(_grantsNote, grantsLeft, grantsTop, grantsWidth);
        }

        /// <summary>The file as a document — JsonView (markers, folds, minimap, live schema
        /// status) in a filled card. Format and Edit as form at the right end of the header.</summary>
        void LayoutJson(float left, float top, float width)
        {
            const float MinimapWidth = 56;

            using (var mono = Theme.Current.Typography.Font(14))
            {
                // The JSON crumb is measured at the crumb font size of 14 and placed 8px right of
                // the category crumb, on the same row.
                float crumbWidth = mono.MeasureText(_crumbJson.Text) + 4;
                _crumbJson.ArrangeExact(SKRect.Create(_crumbCategory.Bounds.Right + 8, _crumbCategory.Bounds.Top, crumbWidth, 20));
            }

            float buttonsRight = left + width;
            float formWidth = _editAsForm.MeasuredWidth;
            float formatWidth = _formatJson.MeasuredWidth;
            // Format and Edit as form sit 46px above the body top, which puts them in the
            // breadcrumb row. They are right-aligned, with Edit as form outermost and 10px between
            // the two.
            _editAsForm.ArrangeExact(SKRect.Create(buttonsRight - formWidth, top - 46, formWidth, 34));
            _formatJson.ArrangeExact(SKRect.Create(buttonsRight - formWidth - 10 - formatWidth, top - 46, formatWidth, 34));

            // The card is the unit that grows with the window.
            float cardHeight = Math.Max(124, Bounds.Bottom - 14 - top - 64);
            // The card leaves 64px below the body for the note plus a 14px margin, and is never
            // shorter than 124px. For example, Bounds.Bottom 800 and top 100 give 800 − 14 − 100 −
            // 64 = 622px.
            _jsonCard.ArrangeExact(SKRect.Create(left, top, width, cardHeight));
            var card = _jsonCard.Bounds;

            using (var ui = Theme.Current.Typography.Font(12.5f))
            {
                float fileWidth = ui.MeasureText(_jsonFileLabel.Text) + 4;
                _jsonFileLabel.ArrangeExact(SKRect.Create(card.Left + 14, card.Top + 8, fileWidth, 18));
                float scopeWidth = ui.MeasureText(_jsonScopeLabel.Text) + 4;
                _jsonScopeLabel.ArrangeExact(SKRect.Create(_jsonFileLabel.Bounds.Right + 6, card.Top + 8, scopeWidth, 18));
            }
            using (var small = Theme.Current.Typography.Font(11.5f))
            {
                float modeWidth = small.MeasureText(_jsonModeLabel.Text) + 4;
                // The mode badge is right-aligned inside the card, 14px from its edge.
                _jsonModeLabel.ArrangeExact(SKRect.Create(card.Right - 14 - modeWidth, card.Top + 8, modeWidth, 18));
                // A narrow card puts the scope badge and the mode badge on the same line —
                // the scope badge yields.
                if (_jsonScopeLabel.Bounds.Right > _jsonModeLabel.Bounds.Left - 10)
                    _jsonScopeLabel.ArrangeExact(SKRect.Empty);
            }

            float textTop = card.Top + 34;
            float textBottom = card.Bottom - 30;      // the status strip's row
            // The minimap is 56px wide at the card's right edge, inset 6px from the top and bottom
            // of the text band. The editor fills the rest of the band and ends 14px before the
            // minimap.
            _minimap.ArrangeExact(SKRect.Create(card.Right - 10 - MinimapWidth, textTop + 6, MinimapWidth, textBottom - textTop - 12));
            _json.ArrangeExact(SKRect.Create(card.Left + 4, textTop, Math.Max(0, _minimap.Bounds.Left - card.Left - 14), textBottom - textTop));
            // Copied from the editor on every layout, so the minimap tracks the editor's current
            // folds.
            _minimap.HiddenLines = _json.HiddenLines;
            _jsonStatus.ArrangeExact(SKRect.Create(card.Left, textBottom, card.Width, 30));

            ArrangeCaption(_jsonNote, left, card.Bottom + 12, width);
        }

        void LayoutAdvanced(float left, float top, float width)
        {
            // Edit as JSON sits right-aligned in the breadcrumb row. Diagnostics and network fill
            // the left column, and experiments and reset fill the side column, which drops below
            // TrustPinnedCertificate when the width is under 700px.
            bool folds = width < AgentsFoldBelow;
            float column = folds ? width : Math.Max(0, width - SlashColumnWidth - ColumnGap);
            var editWidth = _editAsJson.MeasuredWidth;
            _editAsJson.ArrangeExact(SKRect.Create(left + width - editWidth, top - 46, editWidth, 34));

            float y = top;
            _diagnosticsLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            LogRawTraffic.ArrangeExact(SKRect.Create(left, y, column, CheckBoxGlyphWidth)); y += CapabilityRowHeight;
            KeepStreamTimings.ArrangeExact(SKRect.Create(left, y, column, CheckBoxGlyphWidth)); y += 36;

            // Paired fields split the column, each at most 220px wide.
            float half = Math.Min(220, Math.Max(0, (column - 10) / 2));
            _logLevelLabel.ArrangeExact(SKRect.Create(left, y, half, 14));
            _keepLogsLabel.ArrangeExact(SKRect.Create(left + half + 10, y, half, 14)); y += 18;
            LogLevel.ArrangeExact(SKRect.Create(left, y, half, 34));
            KeepLogsFor.ArrangeExact(SKRect.Create(left + half + 10, y, half, 34)); y += 44;
            var logButtonWidth = _openLogFolder.MeasuredWidth;
            _openLogFolder.ArrangeExact(SKRect.Create(left, y, logButtonWidth, 34));
            _copyDiagnostics.ArrangeExact(SKRect.Create(left + logButtonWidth + 10, y, _copyDiagnostics.MeasuredWidth, 34));
            y += 44;
            y = ArrangeCaption(_rawLoggingNote, left, y, column) + 16;

            _networkLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            _requestTimeoutLabel.ArrangeExact(SKRect.Create(left, y, half, 14));
            _probeLabel.ArrangeExact(SKRect.Create(left + half + 10, y, half, 14)); y += 18;
            RequestTimeout.ArrangeExact(SKRect.Create(left, y, half, 34));
            ServerProbeInterval.ArrangeExact(SKRect.Create(left + half + 10, y, half, 34)); y += 44;
            TrustPinnedCertificate.ArrangeExact(SKRect.Create(left, y, column, CheckBoxGlyphWidth));
            // The bottom of the left column; the side column uses it only when folded.
            float experimentsTop = TrustPinnedCertificate.Bounds.Bottom;

            float experimentsLeft = folds ? left : left + column + ColumnGap;
            float y2 = folds ? experimentsTop + 20 : top;
            float width2 = folds ? width : SlashColumnWidth;
            _experimentsLabel.ArrangeExact(SKRect.Create(experimentsLeft, y2, width2, 16)); y2 += 22;
            // The notes are measured at the card's inner width first, so the card's height
            // covers the wrapped text.
            var experimentsInner = Math.Max(0, width2 - 12);
            _experimentsNote.Arrange(SKRect.Create(0, 0, experimentsInner, 0));
            var experimentsNoteHeight = Math.Max(16, _experimentsNote.SizeRequest.Height);
            // Card height: 12px of insets, one 30px row per toggle, an 8px gap and the wrapped
            // note. For example, 3 experiments and a 16px note give 12 + 90 + 8 + 16 = 126px.
            var experimentsCardHeight = 12 + _experimentToggles.Count * CapabilityRowHeight + 8 + experimentsNoteHeight;
            _experimentsCard.ArrangeExact(SKRect.Create(experimentsLeft, y2, width2, experimentsCardHeight));
            float rowY = _experimentsCard.Bounds.Top + 6;
            foreach (var toggle in _experimentToggles)
            {
                toggle.ArrangeExact(SKRect.Create(_experimentsCard.Bounds.Left + 6, rowY, experimentsInner, CheckBoxGlyphWidth));
                rowY += CapabilityRowHeight;
            }
            rowY += 8;
            _experimentsNote.ArrangeExact(SKRect.Create(_experimentsCard.Bounds.Left + 6, rowY, experimentsInner, experimentsNoteHeight));
            y2 = _experimentsCard.Bounds.Bottom + 18;

            _resetLabel.ArrangeExact(SKRect.Create(experimentsLeft, y2, width2, 16)); y2 += 22;
            _resetNote.Arrange(SKRect.Create(0, 0, experimentsInner, 0));
            var resetNoteHeight = Math.Max(16, _resetNote.SizeRequest.Height);
            _versionNote.Arrange(SKRect.Create(0, 0, experimentsInner, 0));
            var versionHeight = Math.Max(16, _versionNote.SizeRequest.Height);
            // Reset card: 12px of insets, one 30px button row, 14px, the note, 12px, then the
            // version line. With 16px for each line that is 12 + 30 + 14 + 16 + 12 + 16 = 100px.
            var resetCardHeight = 12 + CapabilityRowHeight + 14 + resetNoteHeight + 12 + versionHeight;
            _resetCard.ArrangeExact(SKRect.Create(experimentsLeft, y2, width2, resetCardHeight));
            float resetRow = _resetCard.Bounds.Top + 6;
            _resetSettings.ArrangeExact(SKRect.Create(_resetCard.Bounds.Left + 6, resetRow, Math.Min(_resetSettings.MeasuredWidth, experimentsInner), 34));
            resetRow += CapabilityRowHeight + 14;
            _resetNote.ArrangeExact(SKRect.Create(_resetCard.Bounds.Left + 6, resetRow, experimentsInner, resetNoteHeight));
            resetRow += resetNoteHeight + 12;
            _versionNote.ArrangeExact(SKRect.Create(_resetCard.Bounds.Left + 6, resetRow, experimentsInner, versionHeight));
        }

        void LayoutDataSync(float left, float top, float width)
        {
            bool folds = width < AgentsFoldBelow;
            float column = folds ? width : Math.Max(0, width - SlashColumnWidth - ColumnGap);
            float y = top;

            _storageLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            _connectionLabel.ArrangeExact(SKRect.Create(left, y, column, 14)); y += 18;
            ConnectionDisplay.ArrangeExact(SKRect.Create(left, y, column, 34)); y += 42;
            // Test connection takes its measured width but at most 45% of the column. The status
            // line fills the space to its left, less 12px.
            float buttonWidth = Math.Min(_testConnection.MeasuredWidth, Math.Max(0, column * 0.45f));
            _testConnection.ArrangeExact(SKRect.Create(left + column - buttonWidth, y, buttonWidth, 34));
            _storageStatus.ArrangeExact(SKRect.Create(left, y, Math.Max(0, column - buttonWidth - 12), 34));
            y += 44;
            _folderLabel.ArrangeExact(SKRect.Create(left, y, column, 14)); y += 18;
            DataFolder.ArrangeExact(SKRect.Create(left, y, column, 34)); y += 42;
            y = ArrangeCaption(_folderNote, left, y, column) + 16;

            _retentionLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            var half = Math.Min(220, Math.Max(0, (column - 10) / 2));
            _keepLabel.ArrangeExact(SKRect.Create(left, y, half, 14));
            _cacheLabel.ArrangeExact(SKRect.Create(left + half + 10, y, half, 14)); y += 18;
            KeepSessions.ArrangeExact(SKRect.Create(left, y, half, 34));
            CacheLimit.ArrangeExact(SKRect.Create(left + half + 10, y, half, 34)); y += 44;
            var clearWidth = _clearCache.MeasuredWidth;
            var exportWidth = _exportSessions.MeasuredWidth;
            _clearCache.ArrangeExact(SKRect.Create(left, y, clearWidth, 34));
            _exportSessions.ArrangeExact(SKRect.Create(left + clearWidth + 10, y, exportWidth, 34));
            // The bottom of the data column; the folded side column starts 20px below it.
            var dataBottom = _exportSessions.Bounds.Bottom;

            float sideLeft = folds ? left : left + column + ColumnGap;
            float sideTop = folds ? dataBottom + 20 : top;
            float sideWidth = folds ? width : SlashColumnWidth;

            _groundingLabel.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, 16)); sideTop += 22;
            // Grounding card height: 46px for the switch area, 30px per corpus row and 44px for
            // the rebuild row. With 3 corpora that is 46 + 90 + 44 = 180px.
            var groundingHeight = 46 + _corpusRows.Count * GrantRowHeight + 44;
            _groundingCard.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, groundingHeight));
            var grounding = _groundingCard.Bounds;
            float groundingRow = grounding.Top + 6;
            Grounding.ArrangeExact(SKRect.Create(grounding.Left + 6, groundingRow, Math.Max(0, grounding.Width - 12), CheckBoxGlyphWidth));
            groundingRow += 34;
            foreach (var row in _corpusRows)
            {
                // Corpus rows are indented a further 8px beyond the switch.
                row.ArrangeExact(SKRect.Create(grounding.Left + 6 + 8, groundingRow, Math.Max(0, grounding.Width - 12 - 8), 30));
                groundingRow += 30;
            }
            groundingRow += 6;
            // The rebuild button is right-aligned and capped at the card's inner width; the index
            // status takes the space to its left.
            var rebuildWidth = Math.Min(_rebuildIndex.MeasuredWidth, Math.Max(0, grounding.Width - 12 - 12));
            _rebuildIndex.ArrangeExact(SKRect.Create(grounding.Right - 6 - rebuildWidth, groundingRow, rebuildWidth, 34));
            _indexStatus.ArrangeExact(SKRect.Create(grounding.Left + 6, groundingRow, Math.Max(0, grounding.Width - 12 - rebuildWidth - 12), 34));

            sideTop = _groundingCard.Bounds.Bottom + 18;
            _sparkLabel.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, 16)); sideTop += 22;
            SyncToSpark.ArrangeExact(SKRect.Create(sideLeft, sideTop, sideWidth, CheckBoxGlyphWidth)); sideTop += 32;
            ArrangeCaption(_syncNote, sideLeft, sideTop, sideWidth);
        }

        void LayoutComposer(float left, float top, float width)
        {
            bool folds = width < AgentsFoldBelow;
            float column = folds ? width : Math.Max(0, width - SlashColumnWidth - ColumnGap);
            float y = top;

            _sendKeyLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            float x = left;
            foreach (var button in new[] { _sendEnter, _sendCmdEnter })
            {
                var w = button.MeasuredWidth;
                button.ArrangeExact(SKRect.Create(x, y, w, CapabilityRowHeight));
                x += w + 8;
            }
            y += 36;
            y = ArrangeCaption(_sendKeyNote, left, y, column) + 14;
            _entryLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            var half = Math.Min(220, Math.Max(0, (column - 10) / 2));
            _maxLinesLabel.ArrangeExact(SKRect.Create(left, y, half, 14));
            _placeholderLabel.ArrangeExact(SKRect.Create(left + half + 10, y, half, 14)); y += 18;
            MaxLines.ArrangeExact(SKRect.Create(left, y, half, 30));
            ComposerPlaceholder.ArrangeExact(SKRect.Create(left + half + 10, y, half, 30)); y += 40;
            RestoreDraft.ArrangeExact(SKRect.Create(left, y, column, CheckBoxGlyphWidth)); y += 32;
            ParkDraft.ArrangeExact(SKRect.Create(left, y, column, CheckBoxGlyphWidth)); y += 32;
            y = ArrangeCaption(_draftNote, left, y, column) + 14;
            _ribbonLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            float flowX = left, flowTop = y;
            // Ribbon checkboxes flow like the capability boxes: 14px gaps, and a new 30px row when
            // the next box would pass the column edge, though a row's first box is never wrapped.
            foreach (var box in new[] { ShowStage, ShowAttach, ShowLinkFolders, ShowModelChip, ShowDictate })
            {
                var w = CheckBoxWidth(box);
                if (flowX > left && flowX + w > left + column) { flowX = left; flowTop += CapabilityRowHeight; }
                box.ArrangeExact(SKRect.Create(flowX, flowTop, w, CheckBoxGlyphWidth));
                flowX += w + 14;
            }
            // flowTop is the top of the last ribbon row; the caption starts 32px below it.
            y = flowTop + 32;
            y = ArrangeCaption(_ribbonNote, left, y, column) + 14;
            _dictationLabel.ArrangeExact(SKRect.Create(left, y, column, 16)); y += 22;
            SendDictation.ArrangeExact(SKRect.Create(left, y, column, CheckBoxGlyphWidth)); y += 32;
            ArrangeCaption(_dictationNote, left, y, column);

            float slashLeft = folds ? left : left + column + ColumnGap;
            // When folded, the slash section starts 18px below the dictation note, which
            // ArrangeCaption has just positioned.
            float slashTop = folds ? _dictationNote.Bounds.Bottom + 18 : top;
            float slashWidth = folds ? width : SlashColumnWidth;
            _slashLabel.ArrangeExact(SKRect.Create(slashLeft, slashTop, slashWidth, 16)); slashTop += 22;
            // Card height: one 30px row per command, plus 12px for GrantsCard's 6px inset at top
            // and bottom.
            float slashCardHeight = _slashRows.Count * CapabilityRowHeight + 12;
            _slashCard.ArrangeExact(SKRect.Create(slashLeft, slashTop, slashWidth, slashCardHeight));
            slashTop = _slashCard.Bounds.Bottom + 12;
            OpenDrawerOnSlash.ArrangeExact(SKRect.Create(slashLeft, slashTop, slashWidth, CheckBoxGlyphWidth)); slashTop += 32;
            ArrangeCaption(_slashNote, slashLeft, slashTop, slashWidth);
        }

        static float ArrangeCaption(TextBlock caption, float left, float top, float width)
        {
            // Measured at the column's width first, so the height covers the wrapped text.
            caption.Arrange(SKRect.Create(left, top, width, 0));
            // The height is at least 16px, even for an empty caption. The method returns the
            // caption's bottom edge so callers can chain sections.
            float height = Math.Max(16, caption.SizeRequest.Height);
            caption.ArrangeExact(SKRect.Create(left, top, width, height));
            return top + height;
        }

        /// <summary>Appearance: settings beside a live preview; a single column instead when
        /// the content pane can't fit the preview beside them.</summary>
        void LayoutAppearance(float left, float top, float width)
        {
            // The preview column is 44% of the width, capped at 560px, and is dropped when the
            // settings stack beside it would be under 380px. For example, at 900px the column is
            // 396px and the stack 900 − 396 − 24 = 480px, so there are two columns. At 700px the
            // column would be 308px and the stack only 368px, so there is one column.
            float column = Math.Min(EditorMaxWidth, Math.Max(0f, width * 0.44f));
            if (width - column - ColumnGap < 380) column = 0;        // single-column fallback
            float stackWidth = Math.Max(0, width - (column > 0 ? column + ColumnGap : 0));
            float bottom = Math.Max(top, Bounds.Bottom - ContentPad);

            if (column <= 0)
            {
                _previewLabel.ArrangeExact(SKRect.Empty);
                _previewCard.ArrangeExact(SKRect.Empty);
                // Single column: the Behaviour block is pinned to the bottom, and the scroll fills
                // the space above it, ending 16px short.
                var splitBottom = Math.Max(top, bottom - FoldedBehaviourHeight);
                _categoryScrolls[ChatSettingsCategory.Appearance].ArrangeExact(
                    SKRect.Create(left, top, stackWidth, Math.Max(0, splitBottom - top - 16)));
                LayoutBehaviour(left, splitBottom, stackWidth, bottom);
                return;
            }

            _categoryScrolls[ChatSettingsCategory.Appearance].ArrangeExact(
                SKRect.Create(left, top, stackWidth, Math.Max(0, bottom - top)));

            float right = left + stackWidth + ColumnGap;
            _previewLabel.ArrangeExact(SKRect.Create(right, top + 4, column, 16));
            var cardTop = top + ContentPad;
            // cardMax is the room left after the Behaviour block and the 22px gap above it. The
            // clamp's upper bound is at least 260, so the card is never shorter than 260px; if
            // that leaves too little room below, LayoutBehaviour hides the block.
            var cardMax = Math.Max(0f, bottom - cardTop - FoldedBehaviourHeight - 22);
            // The card hugs the preview's measured content height, within the room left.
            var cardHeight = Math.Clamp(Preview.ContentHeightForTest + SearchHeight, 260, Math.Max(260, cardMax));
            // Example: 300px of preview content gives 300 + 36 = 336px when cardMax allows it.
            // With cardMax at 200 the card is still 260px.
            _previewCard.ArrangeExact(SKRect.Create(right, cardTop, column, cardHeight));
            LayoutBehaviour(right, _previewCard.Bounds.Bottom + 22, column, bottom);
        }

        IEnumerable<UiElement> BehaviourChildren => new UiElement[]
        {
            _behaviourDivider, _behaviourLabel, _activityLabel, AgentActivityDefault, _activityHint,
            _motionLabel, ReduceMotion, _motionHint,
        };

        /// <summary>Hidden (empty bounds) rather than unmounted when there is no room for it.</summary>
        void LayoutBehaviour(float left, float top, float width, float bottom)
        {
            var theme = Theme.Current;
            _behaviourLabel.Color = _activityLabel.Color = _motionLabel.Color = theme.Color.TextMuted;
            // Skipped when the column has no width or when less than FoldedBehaviourHeight lies
            // between top and bottom. Every child then gets empty bounds instead of being
            // unmounted, so the children list stays the same.
            if (width <= 0 || bottom - top < FoldedBehaviourHeight)
            {
                foreach (var child in BehaviourChildren) child.ArrangeExact(SKRect.Empty);
                return;
            }

            float y = top;
            _behaviourDivider.ArrangeExact(SKRect.Create(left, y, width, 1)); y += 16;
            _behaviourLabel.ArrangeExact(SKRect.Create(left, y, width, 14)); y += 22;
            _activityLabel.ArrangeExact(SKRect.Create(left, y, width, 14)); y += 20;
            AgentActivityDefault.ArrangeExact(SKRect.Create(left, y, width, 30)); y += 38;
            // Hint heights come from their current size requests, floored at zero.
            float activityHeight = Math.Max(0, _activityHint.SizeRequest.Height);
            _activityHint.ArrangeExact(SKRect.Create(left, y, width, activityHeight));
            y += activityHeight + 18;
            _motionLabel.ArrangeExact(SKRect.Create(left, y, width, 14)); y += 20;
            ReduceMotion.ArrangeExact(SKRect.Create(left, y, Math.Min(width, 200), 24)); y += 30;
            float motionHeight = Math.Max(0, _motionHint.SizeRequest.Height);
            _motionHint.ArrangeExact(SKRect.Create(left, y, width, motionHeight));
        }

        void LayoutAccounts(float left, float top, float width)
        {
            // Example: at 1000px the editor is min(560, 460) = 460px and the list 1000 − 460 − 24
            // = 516px. Add account sits at the list's right edge, and the register label stops
            // 160px short of it.
            float editorWidth = Math.Min(EditorMaxWidth, Math.Max(0f, width * 0.46f));
            float listWidth = Math.Max(0f, width - editorWidth - ColumnGap);
            float bottom = Math.Max(top, Bounds.Bottom - ContentPad);

            _registerLabel.ArrangeExact(SKRect.Create(left, top + 8, Math.Max(0f, listWidth - 160), 16));
            _addAccount.ArrangeExact(SKRect.Create(left + Math.Max(0, listWidth - TestButtonWidth), top, TestButtonWidth, 34));
            var listTop = top + 46;
            // The note below the list keeps at least two lines of room.
            var noteHeight = Math.Max(40f, _registerNote.SizeRequest.Height);
            // The list fills the height left after its 46px header, the note and a 12px gap.
            var listHeight = Math.Max(0, bottom - listTop - noteHeight - 12);
            _accountScroll.ArrangeExact(SKRect.Create(left, listTop, listWidth, listHeight));
            _registerNote.Arrange(SKRect.Create(left, _accountScroll.Bounds.Bottom + 12, listWidth, noteHeight));
            // The editor takes its content height, capped at the room that exists.
            _editor.ArrangeExact(SKRect.Create(left + listWidth + ColumnGap, top,
                editorWidth, Math.Max(0, Math.Min(bottom - top, EditorHeight(editorWidth)))));
        }

        float EditorHeight(float width)
        {
            // Estimates the editor card's height for LayoutAccounts: a base of 384px, plus 192 in
            // Create mode, 66 in Edit mode and 24 while a probe line shows, with 30px added for
            // each capability row beyond two and removed when the boxes fit on one row. The row
            // count repeats LayoutCapabilities' wrapping at the card's inner width, which is the
            // width minus 36 for the 18px padding on each side. Example: Edit mode, one row, no
            // probe gives 384 + 66 − 30 = 420px.
            float height = _mode == ChatAccountEditorMode.Create ? 192 : 0;
            height += _probeLine.Text.Length > 0 ? ColumnGap : 0;
            height += _mode == ChatAccountEditorMode.Edit ? 66 : 0;
            var editorInner = SKRect.Create(0, 0, Math.Max(0, width - SearchHeight), 0);
            int rows = 1;
            float rowWidth = 0;
            foreach (var box in new[] { AgentMode, Tools, InlineImages, ImageAttach })
            {
                var measure = CheckBoxWidth(box);
                if (rowWidth > 0 && rowWidth + measure > editorInner.Width) { rows++; rowWidth = 0; }
                rowWidth += measure + 18;
            }
            return 384 + height + (rows - 2) * CapabilityRowHeight;
        }

        /// <summary>Label, slider and value readout on one row.</summary>
        sealed class DensitySliderRow : Panel
        {
            const float LabelWidth = 132;
            const float ValueWidth = 56;

            readonly Label _label;
            readonly Slider _slider;
            readonly Label _value;

            /// <summary>
            /// The row adds the page's own slider and value label as its children, so the readouts
            /// RefreshAppearance writes appear here. Only the name label is created by the row.
            /// </summary>
            public DensitySliderRow(string label, Slider slider, Label value)
            {
                _label = new Label { Text = label, FontSize = 12 };
                _slider = slider;
                _value = value;
                Bounds = SKRect.Create(0, 0, 0, CheckBoxGlyphWidth);
                Children.Add(_label);
                Children.Add(_slider);
                Children.Add(_value);
            }

            public SKRect SliderBoundsForTest => _slider.Bounds;

            public override void Layout()
            {
                var theme = Theme.Current;
                _label.Color = theme.Color.TextMuted;
                _value.Color = theme.Color.Text;
                _label.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.MidY - 9, LabelWidth, 18));
                float sliderLeft = Bounds.Left + LabelWidth + 10;
                // The slider gets what remains after the 132px label, the 56px readout and 10px
                // gaps on both sides. For example, a 500px row gives 500 − 132 − 56 − 20 = 292px.
                float sliderWidth = Math.Max(0, Bounds.Width - LabelWidth - ValueWidth - 20);
                _slider.ArrangeExact(SKRect.Create(sliderLeft, Bounds.MidY - CheckBoxGlyphWidth / 2, sliderWidth, CheckBoxGlyphWidth));
                _value.ArrangeExact(SKRect.Create(Bounds.Right - ValueWidth, Bounds.MidY - 9, ValueWidth, 18));
                base.Layout();
            }
        }

        /// <summary>A filled card whose children are arranged by the page.</summary>
        sealed class ContentCard : SurfaceCard
        {
            /// <summary>
            /// The no-op ArrangeContent stops SurfaceCard from stacking the children, leaving their
            /// positions to the page's layout methods.
            /// </summary>
            public ContentCard()
            {
                ArrangeContent = _ => { };
            }

            protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.ControlDisabled;
        }

        class SurfaceCard : Card
        {
            /// <summary>
            /// Defaults are 10px corners, 18px padding and a flat card. With manual child layout,
            /// children move only when Layout arranges them.
            /// </summary>
            public SurfaceCard()
            {
                CornerRadius = 10;
                Padding = 18;
                Elevated = false;
            }

            public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Manual;

            public bool Accented { get; set; }

            protected override SKColor ResolveBorderColor(ThemeData theme)
                => Accented ? theme.Color.Accent : theme.Color.Border;

            /// <summary>Arranges the children inside the padded rect; without it they stack.</summary>
            public Action<SKRect> ArrangeContent { get; set; }

            public override void Layout()
            {
                // The inner rect is the bounds less the padding on each side, clamped at zero. For
                // example, a 100×50 card with 18px padding has a 64×14 interior.
                var inner = SKRect.Create(Bounds.Left + Padding, Bounds.Top + Padding,
                    Math.Max(0, Bounds.Width - Padding * 2), Math.Max(0, Bounds.Height - Padding * 2));
                var arrange = ArrangeContent;
                if (arrange != null) arrange(inner);
                else
                {
                    // Without an ArrangeContent callback, children stack at full width, each at
                    // least 18px tall, with 12px between them.
                    float y = inner.Top;
                    foreach (var child in Children)
                    {
                        float height = Math.Max(child.SizeRequest.Height, 18);
                        child.Arrange(SKRect.Create(inner.Left, y, inner.Width, height));
                        y = child.Bounds.Bottom + 12;
                    }
                }
                base.Layout();
            }
        }

        sealed class ProviderTile : Card
        {
            readonly TextBlock _name;
            readonly Label _note;

            public ProviderTile(ChatProviderPreset preset)
            {
                Preset = preset;
                CornerRadius = 8;
                Elevated = false;
                // Names longer than 12 characters that contain a hyphen break after every hyphen,
                // so abcd-efgh-ijkl becomes three lines. Shorter names stay on one line.
                _name = new TextBlock
                {
                    Text = preset.Name.Length > 12 && preset.Name.Contains('-') ? preset.Name.Replace("-", "-\n") : preset.Name,
                    FontSize = CapabilityFontSize, LineSpacing = 1.25f,
                };
                _note = new Label { Text = preset.Note, FontSize = 11.5f };
                Children.Add(_name);
                Children.Add(_note);
            }

            public ChatProviderPreset Preset { get; }
            public bool IsPicked { get; set; }
            public SKRect NameBounds => _name.Bounds;
            public SKRect NoteBounds => _note.Bounds;

            public event Action Picked;

            protected override SKColor ResolveBorderColor(ThemeData theme)
                => IsPicked ? theme.Color.Accent : theme.Color.Border;

            public override void Layout()
            {
                var theme = Theme.Current;
                _name.Color = theme.Color.Text;
                // While the tile is picked, its note reads selected; otherwise it shows the
                // preset's note.
                _note.Text = IsPicked ? "selected" : Preset.Note;
                _note.Color = IsPicked ? theme.Color.AccentText : theme.Color.TextMuted;
                float textWidth = Math.Max(0, Bounds.Width - 28);
                // The name starts 40px down, below the 20px icon drawn at 14px in. The note
                // follows 4px under the name but is kept 22px above the bottom, so a long name
                // cannot push it out of the tile.
                _name.Arrange(SKRect.Create(Bounds.Left + 14, Bounds.Top + 40, textWidth, Math.Max(18, _name.SizeRequest.Height)));
                _note.ArrangeExact(SKRect.Create(Bounds.Left + 14, Math.Min(Bounds.Bottom - 22, _name.Bounds.Bottom + 4), textWidth, 16));
                foreach (var child in Children) child.Layout();
            }

            protected override void OnDraw(SKCanvas canvas)
            {
                base.OnDraw(canvas);
                IconRenderer.Draw(canvas, Preset.Glyph, SKRect.Create(Bounds.Left + 14, Bounds.Top + 14, 20, 20), Theme.Current.Color.TextMuted, 1.6f);
            }

            protected override void OnPointerDown(PointerEvent e)
            {
                base.OnPointerDown(e);
                // Picked fires on pointer down, not on release.
                Picked?.Invoke();
            }
        }

        sealed class AccountCard : SurfaceCard
        {
            readonly Label _name;
            readonly Label _detail;
            readonly Chip _chip;
            readonly Button _remove;
            bool _isSelected;

            public AccountCard(ChatAccountRow row)
            {
                Row = row;
                CornerRadius = 8;
                Bounds = SKRect.Create(0, 0, 64, 64);
                _name = new Label { Text = row.Name, FontSize = 13.5f };
                _detail = new Label { Text = row.Detail, FontSize = 11.5f };
                _chip = new Chip { Text = "", FontSize = 11, PillHeight = 22, PaddingX = 8, Filled = false, IsHitTestVisible = false };
                // The remove button is disabled, with an explanatory tooltip, for rows that cannot
                // be removed. RefreshChip sets the initial chip text.
                _remove = new Button
                {
                    Glyph = IconGlyph.Delete, Variant = ButtonVariant.Ghost, IsEnabled = row.CanRemove,
                    Tooltip = row.CanRemove ? "Remove account" : "Built in · cannot be removed",
                    Bounds = SKRect.Create(0, 0, 28, 28),
                };
                _remove.Clicked += () => RemoveClicked?.Invoke();
                Children.Add(_name);
                Children.Add(_detail);
                Children.Add(_chip);
                Children.Add(_remove);
                RefreshChip();
            }

            public ChatAccountRow Row { get; }

            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; RefreshChip(); }
            }

            /// <summary>
            /// Editing outranks active: a selected card shows editing, an unselected active account
            /// shows active, and any other card shows no chip.
            /// </summary>
            void RefreshChip() => _chip.Text = _isSelected ? "editing" : Row.IsActive ? "active" : "";

            public event Action Clicked;
            public event Action RemoveClicked;

            public (bool IsEnabled, string Tooltip) RemoveAffordanceForTest => (_remove.IsEnabled, _remove.Tooltip);

            public void PressRemoveForTest()
            {
                // Raises RemoveClicked only while the remove button is enabled.
                if (_remove.IsEnabled) RemoveClicked?.Invoke();
            }

            public string ChipForTest => _chip.Text;
            public bool DeleteEnabledForTest => _remove.IsEnabled;

            protected override SKColor ResolveBorderColor(ThemeData theme)
                => IsSelected ? theme.Color.Accent : theme.Color.Border;

            public override void Layout()
            {
                var theme = Theme.Current;
                _name.Color = theme.Color.Text;
                _detail.Color = theme.Color.TextMuted;
                var chipColor = IsSelected ? theme.Color.AccentText : theme.Color.StatusPassText;
                _chip.TextColor = chipColor;
                // The chip border uses the chip colour at alpha 51 out of 255.
                _chip.BorderColor = chipColor.WithAlpha(51);
                float textLeft = Bounds.Left + 52;
                // Text starts 52px in, after the 22px icon drawn at 16px, and stops 120px before
                // the right edge to leave room for the chip and the remove button.
                float textWidth = Math.Max(0, Bounds.Right - textLeft - 120);
                _name.ArrangeExact(SKRect.Create(textLeft, Bounds.Top + 14, textWidth, 18));
                _detail.ArrangeExact(SKRect.Create(textLeft, Bounds.Top + 34, textWidth, 16));
                // An empty chip gets empty bounds. Otherwise the chip ends 48px from the right
                // edge, left of the 28px remove button.
                _chip.ArrangeExact(_chip.Text.Length > 0
                    ? SKRect.Create(Bounds.Right - 48 - _chip.MeasuredWidth, Bounds.MidY - 11, _chip.MeasuredWidth, 22)
                    : SKRect.Empty);
                _remove.ArrangeExact(SKRect.Create(Bounds.Right - 42, Bounds.MidY - 14, 28, 28));
                foreach (var child in Children) child.Layout();
            }

            protected override void OnDraw(SKCanvas canvas)
            {
                base.OnDraw(canvas);
                IconRenderer.Draw(canvas, Row.Glyph, SKRect.Create(Bounds.Left + 16, Bounds.MidY - 11, 22, 22), Theme.Current.Color.TextMuted, 1.6f);
            }

            protected override void OnPointerDown(PointerEvent e)
            {
                base.OnPointerDown(e);
                Clicked?.Invoke();
            }
        }

        /// <summary>A filled card that stacks its children as fixed-height rows.</summary>
        sealed class GrantsCard : SurfaceCard
        {
            public const float Inset = 6;

            public GrantsCard()
            {
                CornerRadius = 8;
                // The callback ignores the padded inner rect and works from Bounds with the 6px
                // Inset, so rows span nearly the full card width. Each child gets a fixed 30px
                // row, in child order.
                ArrangeContent = inner =>
                {
                    float y = Bounds.Top + Inset;
                    foreach (var child in Children)
                    {
                        child.ArrangeExact(SKRect.Create(Bounds.Left + Inset, y, Math.Max(0, Bounds.Width - 2 * Inset), GrantRowHeight));
                        y += GrantRowHeight;
                    }
                };
            }

            protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.ControlDisabled;
        }

        sealed class GrantRow : Panel
        {
            readonly CheckBox _check;

            public GrantRow(ChatToolGrant grant)
            {
                Grant = grant;
                // The approval question doubles as the row's tooltip.
                Tooltip = grant.ApprovalQuestion;
                _check = new CheckBox { IsChecked = grant.DefaultEnabled, Bounds = SKRect.Create(0, 0, 22, 22) };
                _check.CheckedChanged += _ => CheckedChanged?.Invoke();
                Children.Add(_check);
            }

            public ChatToolGrant Grant { get; }

            /// <summary>
            /// The risk text, followed by · asks first when the grant has an approval question.
            /// </summary>
            public string Tag => Grant.ApprovalQuestion != null ? Grant.Risk + " · asks first" : Grant.Risk;

            public bool IsChecked
            {
                get => _check.IsChecked;
                set => _check.IsChecked = value;
            }

            public SKRect CheckBounds => _check.Bounds;

            public event Action CheckedChanged;

            public override void Layout()
            {
                // The checkbox sits 8px in and is vertically centred; OnDraw starts the name at
                // 40px, just past it.
                _check.ArrangeExact(SKRect.Create(Bounds.Left + 8, Bounds.MidY - 11, 22, 22));
                base.Layout();
            }

            protected override void OnDraw(SKCanvas canvas)
            {
                base.OnDraw(canvas);
                var theme = Theme.Current;
                using var nameFont = theme.Typography.Font(CapabilityFontSize);
                using var tagFont = theme.Typography.Font(11.5f);
                using var paint = new SKPaint { IsAntialias = true, Color = theme.Color.Text };
                // A baseline at the middle plus 0.35 of the font size places the text roughly
                // centred vertically.
                float baseline = Bounds.MidY + nameFont.Size * 0.35f;
                canvas.DrawText(Grant.Name, Bounds.Left + 40, baseline, SKTextAlign.Left, nameFont, paint);
                // Scoped grants draw their tag in the pass colour and the others in the muted
                // colour; the tag is right-aligned 10px from the edge.
                paint.Color = Grant.Scoped ? theme.Color.StatusPassText : theme.Color.TextMuted;
                canvas.DrawText(Tag, Bounds.Right - 10, Bounds.MidY + tagFont.Size * 0.35f, SKTextAlign.Right, tagFont, paint);
            }
        }
    }
}
