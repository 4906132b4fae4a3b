using System.ComponentModel;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// An animation island: a nested form document shown over its host's bounds. The document is
/// given directly (<see cref="Document"/>) or read from a <c>.form.json</c> file
/// (<see cref="Source"/>), and is built through <see cref="Registry"/> so the names in it resolve
/// against the same palette as the form that holds the island.
/// </summary>
[Description("An animation island: a nested form document, given directly or by its file, drawn over the host's bounds.")]
public sealed class AnimationView : UiElement
{
    private FormDocument? _document;
    private string _source = "";
    private FormInstance? _built;
    private bool _stale;

    /// <summary>The registry the nested form is built through; null takes <see cref="ControlRegistry.Default"/>.</summary>
    public ControlRegistry? Registry { get; set; }

    /// <summary>The nested form; setting it replaces whatever <see cref="Source"/> named.</summary>
    public FormDocument? Document
    {
        get => _document;
        set { _document = value; _stale = true; }
    }

    /// <summary>The path of the <c>.form.json</c> the island shows; empty for none.</summary>
    [Description("The path of the .form.json the island shows; empty for none.")]
    public string Source
    {
        get => _source;
        set { _source = value ?? ""; _stale = true; }
    }

    /// <summary>Why the island shows nothing, when its document could not be read or built.</summary>
    public string? Problem { get; private set; }

    /// <summary>The built nested form, once the island has been laid out with a document.</summary>
    public FormInstance? Instance => _built;

    private void Rebuild()
    {
        _stale = false;
        Problem = null;
        if (_built is not null) Children.Remove(_built.Form);
        _built = null;
        try
        {
            var document = _document
                ?? (_source.Length > 0 ? FormJson.Deserialize(Storage.AppStore.Current.ReadAllText(_source)) : null);
            if (document is null) return;
            _built = new FormLoader(Registry).Load(document);
            Children.Add(_built.Form);
        }
        catch (Exception error) when (error is MarkupException or System.Text.Json.JsonException or IOException)
        {
            Problem = error.Message;
        }
    }

    public override void Layout()
    {
        if (_stale) Rebuild();
        _built?.Form.Arrange(Bounds);
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas) { }
}
