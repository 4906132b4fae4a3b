namespace Ixrito;

public interface IModuleHostServices {
    /// <summary>
    /// Reports a message to the host at the given severity; when no severity is passed it reads as
    /// Info.
    /// </summary>
    void Notify(string message, InfoBarSeverity severity = InfoBarSeverity.Info);
    /// <summary>
    /// Completes with true only when the user accepts under confirmLabel; ct lets the caller
    /// abandon a prompt it no longer needs.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string body, string confirmLabel, CancellationToken ct = default);
    /// <summary>
    /// Replaces the host's status text rather than appending to it.
    /// </summary>
    void SetStatus(string text);
}

public interface IMotionPreference {
    /// <summary>
    /// When true, components should skip or shorten animations and jump straight to the end state.
    /// </summary>
    bool ReduceMotion { get; }
}

public interface INavigator {
    void Navigate(string target);
}

/// <summary>
/// Both lists describe the same popup entries, so a label and a row at the same index are meant to
/// refer to one item.
/// </summary>
public interface IPopupItems {
    IReadOnlyList<string> ItemLabels { get; }
    IReadOnlyList<UiElement> ItemRows { get; }
}

public enum Orientation {
    Horizontal,
    Vertical
}

/// <summary>
/// A keyboard key, layout-independent (US PC key names).
/// Punctuation is named by where it sits on a US board: <see cref="Comma"/>, <see cref="Slash"/>…
/// </summary>
public enum Key {
    /// <summary>
    /// Zero is reserved for keys with no mapping, so a default Key reads as Unknown rather than as
    /// a real key.
    /// </summary>
    Unknown = 0,

    // Navigation, rather than characters.
    Left, Right, Up, Down, Home, End,
    Backspace, Delete, Enter, Escape, Tab, Space,

    // The keyboard's letters.
    A, B, C, D, E, F, G, H, I, J, K, L, M,
    N, O, P, Q, R, S, T, U, V, W, X, Y, Z,

    // Digits along the top of the keyboard, and the run of function keys.
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,

    // Punctuation, where it sits on a US board.
    Comma, Period, Slash, Semicolon, Apostrophe,
    BracketLeft, BracketRight, Backslash, Minus, Equal, Grave,

    // Other names callers use for the same keys.
    Return = Enter,
    LeftBracket = BracketLeft,
    RightBracket = BracketRight
}

/// <summary>Modifier keys held alongside a key or a pointer button, as bit flags.</summary>
[Flags]
public enum KeyModifiers {
    /// <summary>
    /// Values are single bits so they combine, e.g. Shift | Control is 3.
    /// </summary>
    None = 0,
    /// <summary>
    /// Test a combination with HasFlag or a mask, not equality, since other modifiers may also be
    /// set.
    /// </summary>
    Shift = 1 << 0,
    Control = 1 << 1,
    Alt = 1 << 2,
    Super = 1 << 3,
    /// <summary>The Super key under the names other platforms give it (⌘ on a Mac).</summary>
    Meta = Super,
    Command = Super
}

public enum PointerButton {
    Left,
    Right,
    Middle,
    /// <summary>The main button, whichever hand it sits under.</summary>
    Primary = Left
}

public enum SizeUnit {
    Pixels,
    Percent,
    // Other names callers use for a share of the offered slot (100 = fill).
    Star = Percent,
    Fill = Percent,
    Fraction = Percent,
    Percentage = Percent,
    Relative = Percent
}

public enum SortDirection {
    Ascending,
    Descending
}

/// <summary>
/// Styles stack as bits, e.g. Bold | Link is 17, so a run can carry several at once.
/// </summary>
[Flags]
public enum RichTextStyle {
    None = 0,
    Bold = 1 << 0,
    Italic = 1 << 1,
    Strikethrough = 1 << 2,
    Code = 1 << 3,
    Link = 1 << 4
}

public enum StatusTone {
    Neutral,
    Pass,
    Warn,
    Fail,
    New,

    // Other names callers use for the same tones.
    Quiet = Neutral,
    Medium = Neutral,
    Good = Pass,
    Ok = Pass,
    Positive = Pass,
    Success = Pass,
    Warning = Warn,
    Busy = Warn,
    Bad = Fail,
    Negative = Fail,
    Alert = Fail,
    Info = New,
    Primary = New,
    Working = New
}

public enum NotebookCellKind {
    Code,
    Markdown
}

public enum NotebookCellState {
    Idle,
    Queued,
    Running,
    Done
}

public enum NavigationDisplayMode {
    Expanded,
    Compact,

    // Other names callers use for the same two rails.
    ExpandetteDocked = Expanded,
    LeftCompact = Compact,
    LeftHover = Compact
}

/// <summary>
/// None means neither pane of the split is collapsed.
/// </summary>
public enum SplitCollapseSide {
    None,
    First,
    Second
}

public enum IconGlyph {
    None,
    Check,
    RadioChecked,
    RadioUnchecked,
    Close,
    ChevronUp,
    ChevronDown,
    ChevronLeft,
    ChevronRight,
    Search,
    Plus,
    Minus,
    Info,
    Warning,
    Error,
    Settings,
    Menu,
    Star,
    Person,
    Calendar,
    Trash,
    Copy,
    Eye,
    More,
    Filter,
    Columns,
    Save,
    FolderOpen,
    Undo,
    Redo,
    Toolbox,
    Variable,
    Component,
    App,
    Animation,
    Lock,
    Play,
    Pause,
    Replay,
    Apps,
    Connector,
    Edit,
    Image,
    ArrowDown,
    ArrowUp,
    Branch,
    History,
    Document,
    Cloud,
    Commit,
    ArrowLeft,
    Fetch,
    Pull,
    Push,
    Square,
    AppShell,
    CommandBarLayout,
    SignIn,
    Sliders,
    Dashboard,
    SplitPanes,
    ListDetail,
    StackLayout,
    WrapLayout,
    GridLayout,
    Scroll,
    Scale,
    Card,
    Tabs,
    Line,
    ArrowRight,
    Ellipse,
    Arc,
    Path,
    Number,
    Clock,
    Palette,
    Token,
    Button,
    SplitButton,
    Link,
    Radio,
    Toggle,
    Segmented,
    Text,
    Glyph,
    Badge,
    Chip,
    Progress,
    Spinner,
    Skeleton,
    List,
    StatusBar,
    Nav,
    AtSign,
    Key,
    Database,
    Api,
    FolderSpecial,
    ConveyorBelt,
    Rocket,
    CloudDone,
    Send,
    Upload,
    Chat,
    Agent,
    AttachFile,
    Archive,
    CreateNewFolder,
    SplitScreen,
    Folder,
    Bolt,
    Computer,
    MenuOpen,
    Cottage,
    Build,
    AltRoute,
    HowToReg,
    CallSplit,
    CallMerge,
    Schema,
    Output,
    Mail,
    Inbox,
    Notifications,
    Circle,
    Mic,
    Sell,
    LocationCity,
    /// <summary>
    /// Callers may keep these values; add new glyphs at the end so the existing ones keep their
    /// numbers.
    /// </summary>
    Map,

    // Other names callers use, each for the glyph that draws what it names.
    Accept = Check,
    Checklist = Check,
    Add = Plus,
    PlusBoldHalf = Plus,
    NewChat = Chat,
    Clear = Close,
    Cancel = Close,
    CloseOutline27 = Close,
    Delete = Trash,
    Gear = Settings,
    Settings_Gear_2_Outline = Settings,
    Pencil = Edit,
    SquareEditDuotone = Edit,
    EditContract = Edit,
    ArrowUndo = Undo,
    Recover = Undo,
    Attach = AttachFile,
    Paperclip = AttachFile,
    Home = Cottage,
    Signin = SignIn,
    User = Person,
    People = Person,
    Repositories = Person,
    Bubble = Chat,
    ChatBubbles = Chat,
    MoreHorizontal = More,
    AlertTriangle = Warning,
    AlertOctagon = Error,
    Bell = Notifications,
    Calendar_1 = Calendar,
    Robot2_Outline = Agent,
    Sparkle = Agent,
    AddMessageAi = Agent,
    Cloud_Outline = Cloud,
    Globe_2_Outline = Map,
    File = Document,
    File_Outline = Document,
    Ledger = Document,
    Orders = Document,
    BookDocumented = Document,
    Folder_Outline = Folder,
    Project = Folder,
    Code = Api,
    Json = Api,
    Stop = Square,
    Refresh = Replay,
    Sync = Replay,
    Runs = Play,
    Workflow = Schema,
    Pipeline = ConveyorBelt,
    Table = GridLayout,
    Chart = Dashboard,
    Reports = Dashboard,
    RowSplit3Half = SplitScreen,
    Download = Fetch,
    Incoming = ArrowDown,
    Outgoing = ArrowUp,
    SwapHorizontal = CallMerge,
    OpenInNewWindow = Link,
    Tag = Sell,
    Certificates = Sell,
    Licenses = Token,
    Accounts = List,
    Log = History,
    Console = Inbox,
    Series = LocationCity,
    Brightness = Palette,
}

public enum LineDirection {
    Horizontal,
    Vertical,
    DiagonalDown,
    DiagonalUp
}

public enum LineEndMarker {
    None,
    Ring,
    Dot
}

public enum PresenceStatus {
    None,
    Online,
    Away,
    Busy,
    Offline
}

/// <summary>What a rectangle of basemap <em>is</em> — the design-system face it is tinted to show.</summary>
public enum MapTone {
    /// <summary>
    /// None is the default, for a rectangle that is not tinted.
    /// </summary>
    None,
    AppBackground,
    Water,
    Surface,
    Border,
    Text,
    TextMuted,
    TextDisabled,
    Accent,
    AccentText,
    Selection,
    StatusPass,
    StatusPassText,
    StatusWarnText,
    StatusFail,
    StatusNew,
    StatusMismatch,

    // Other names callers use, each for the design face it is drawn in.
    Transparent = None,
    Primary = Accent,
    Info = Accent,
    Inside = Accent,
    Highlight = AccentText,
    CoastalBlue = Water,
    Secondary = TextMuted,
    Muted = TextMuted,
    Excluded = TextDisabled,
    Caution = StatusWarnText,
    Warning = StatusWarnText,
    Danger = StatusFail,
    Critical = StatusFail,
    Red = StatusFail,
    Amber = StatusNew,
    Orange = StatusNew,
    Duration = StatusNew,
    FunctionalLocalOrRural = StatusPassText,
    CrumbTertiary = StatusMismatch
}

/// <summary>The basemap shown behind a shape canvas.</summary>
public enum MapBasemap {
    /// <summary>
    /// Off is the default, so no basemap is drawn unless one is chosen.
    /// </summary>
    Off,
    Streets,
    Aerials
}

/// <summary>A pin-glyph shape family.</summary>
public enum PinGlyph {
    Dot,
    HollowDot,
    ExcludedDot,
    Diamond,
    Square,

    // Other names callers use for the same shapes.
    Round = Dot,
    City = Dot,
    Town = HollowDot,
    Anchor = Diamond,
    Gate = Square
}

/// <summary>A legend glyph tile's shape (distinct from <see cref="PinGlyph"/>, plus the line family).</summary>
public enum MapLegendGlyph {
    None,
    Swatch,
    Line,
    DottedLine,
    Dot,
    HollowDot,
    DashedDot,
    Diamond,
    Square,
    Hatch,

    // Other names callers use for the same tiles.
    Area = Swatch,
    Band = Line,
    Border = DottedLine,
    WavyLine = DottedLine,
    Pin = Dot,
    Ring = HollowDot
}

/// <summary>What a row under a postal-code Popup's type-ahead represents.</summary>
public enum PostalCodePickerRowKind {
    State,
    City,
    Code
}

