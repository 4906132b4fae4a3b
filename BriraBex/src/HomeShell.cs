using System.Diagnostics;
using Ixrito;
using Ixrito.Markup;
using SkiaSharp;

namespace BriraBex;

/// <summary>
/// The home app: one rail row per form in the profile's forms folder (<see cref="HomeForms"/>), each
/// showing its form as loaded by the markup; a form saved, added or removed shows at once
/// (<see cref="Touched"/>). Faults of the window's dispatched work are reported here too.
/// </summary>
public sealed class HomeShell : ModuleShell
{
    /// <summary>The rail row a folder with no forms shows.</summary>
    public const string EmptyLabel = "Forms";

    private readonly Panel _content = new();
    private readonly InfoBar _fault = new() { Severity = InfoBarSeverity.Error, IsOpen = false, WrapMessage = true };
    private readonly FormLoader _loader = new();
    private readonly Dictionary<string, UiElement> _pages = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<string> _forms = [];
    private UiElement? _empty;

    public HomeShell(string folder)
        : base(new NavigationView { DisplayMode = NavigationDisplayMode.Expanded, ShowModeToggle = true })
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
        Rows.Add(GridLength.Star(1));
        Add(Nav, 0, RailColumn);
        Add(_content, 0, ContentColumn);
        _fault.Closed += Layout;
        Nav.SelectionChanged += ShowIndex;
        Reload(keep: null);
    }

    /// <summary>The folder the forms are read from.</summary>
    public string Folder { get; }

    /// <summary>The forms shown, in rail order.</summary>
    public IReadOnlyList<string> Forms => _forms;

    /// <summary>The last fault reported; null when none.</summary>
    public Exception? LastFault { get; private set; }

    /// <summary>A form or asset in the folder changed: its page is read again, and the rail follows the
    /// folder's forms, keeping the form that was showing.</summary>
    public void Touched(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (HomeForms.IsAsset(path))
            // Any form may draw the asset, so every page is read again.
            _pages.Clear();
        else
            _pages.Remove(path);
        Reload(keep: SelectedForm);
    }

    /// <summary>Shows a fault of the window's dispatched work: on the home page, and as a toast over
    /// whatever page is showing.</summary>
    public void ReportDispatchError(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        LastFault = error;
        Trace.TraceError($"BriraBex: dispatched work failed: {error}");
        _fault.Title = "Something went wrong";
        _fault.Message = error.Message;
        _fault.IsOpen = true;
        if (Scene is { } scene)
            Toast.Show(scene, "Something went wrong: " + error.Message, severity: InfoBarSeverity.Error);
        Layout();
    }

    /// <summary>The path of the form showing; null when the folder has none.</summary>
    public string? SelectedForm =>
        Nav.SelectedIndex >= 0 && Nav.SelectedIndex < _forms.Count ? _forms[Nav.SelectedIndex] : null;

    protected override void MountPage(UiElement page) => _content.Children.Add(page);

    protected override void UnmountPage(UiElement page) => _content.Children.Remove(page);

    public override void Layout()
    {
        base.Layout();
        var area = _content.Bounds;
        if (_fault.IsOpen)
        {
            if (!_content.Children.Contains(_fault))
                _content.Children.Add(_fault);
            var height = _fault.MeasuredHeight(area.Width);
            _fault.Arrange(SKRect.Create(area.Left, area.Top, area.Width, height));
            _fault.Layout();
            area = new SKRect(area.Left, area.Top + height, area.Right, area.Bottom);
        }
        else
        {
            _content.Children.Remove(_fault);
        }
        if (CurrentPage is { } page)
        {
            page.Arrange(area);
            page.Layout();
        }
    }

    private void Reload(string? keep)
    {
        var forms = HomeForms.Enumerate(Folder);
        if (!forms.SequenceEqual(_forms, StringComparer.OrdinalIgnoreCase) || Nav.Items.Count == 0)
        {
            _forms = forms;
            foreach (var gone in _pages.Keys.Where(p => !forms.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList())
                _pages.Remove(gone);
            Nav.Items.Clear();
            if (forms.Count == 0)
                Nav.Items.Add(new NavigationItem { Text = EmptyLabel, Glyph = IconGlyph.Home });
            else
                foreach (var form in forms)
                    Nav.Items.Add(new NavigationItem { Text = HomeForms.LabelFor(form), Glyph = IconGlyph.Document });
        }
        var index = keep is null ? 0 : Math.Max(0, _forms.ToList().FindIndex(f => string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)));
        if (Nav.SelectedIndex != index)
            Nav.SelectedIndex = index;
        ShowIndex(index);
    }

    private void ShowIndex(int index)
    {
        if (index < 0)
            return;
        ShowPage(index < _forms.Count ? PageFor(_forms[index]) : _empty ??= EmptyPage());
        Layout();
    }

    private UiElement PageFor(string path)
    {
        if (_pages.TryGetValue(path, out var page))
            return page;
        try
        {
            page = _loader.LoadJson(File.ReadAllText(path)).Form;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            page = Notice(HomeForms.LabelFor(path), $"This form does not load: {e.Message}", InfoBarSeverity.Error);
        }
        _pages[path] = page;
        return page;
    }

    private UiElement EmptyPage() => Notice("No forms yet",
        $"Put a form ({HomeForms.SearchPattern}) into {Folder}: it shows here as soon as it is saved.", InfoBarSeverity.Info);

    private static UiElement Notice(string title, string text, InfoBarSeverity severity)
    {
        var page = new StackPanel { Orientation = Orientation.Vertical, Spacing = 12f, Padding = 24f, StretchCross = true };
        page.Children.Add(new Label { Text = title, FontSize = 20f, Bold = true });
        page.Children.Add(new InfoBar { Message = text, Severity = severity, IsClosable = false, WrapMessage = true });
        return page;
    }
}
