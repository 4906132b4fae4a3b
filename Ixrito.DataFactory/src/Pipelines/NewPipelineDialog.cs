using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.DataFactory.Application.Pipelines;
using SkiaSharp;

namespace Ixrito.DataFactory.Pipelines;

/// <summary>
/// "New pipeline" — name, description. It creates the definition and nothing else.
/// The body is hand-measured, so it has to be asked how tall it is before it is arranged.
/// </summary>
public sealed class NewPipelineDialog : Dialog
{
    /// <summary>The dialog's width.</summary>
    public const float StandardWidth = 440;

    private readonly PipelineService _service;
    private readonly Ixrito.Application.PendingWork _pending;
    private readonly Body _body = new();

    /// <summary>The pipeline was created.</summary>
    public event Action<PipelineSummary>? Created;

    public Button CreateButton { get; }
    public Button CancelButton { get; }

    /// <summary>The message the InfoBar is showing, or <c>null</c>.</summary>
    public string? Error => _body.Error.IsOpen ? _body.Error.Message : null;

    public string Name { get => _body.NameBox.Text; set => _body.NameBox.Text = value; }
    public string Description { get => _body.DescBox.Text; set => _body.DescBox.Text = value; }

    public NewPipelineDialog(PipelineService service, Ixrito.Application.PendingWork pending)
    {
        _service = service;
        _pending = pending;
        Width = StandardWidth;
        Title = "New pipeline";
        Content = _body;
        CancelButton = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        CreateButton = new Button { Text = "Create pipeline", Variant = ButtonVariant.Primary };
        CancelButton.Clicked += Close;
        CreateButton.Clicked += () => _pending.Track(SubmitAsync());
        Buttons.Add(CancelButton);
        Buttons.Add(CreateButton);

        // Enter in the name box is Create; the description has no single line to submit from.
        _body.NameBox.Submitted += _ => _pending.Track(SubmitAsync());
        // A previous failure is stale the moment the name changes.
        _body.NameBox.TextChanged += _ => ClearError();
    }

    /// <summary>Invoked by Create and by Enter. A failure opens the annotation; success closes.</summary>
    public async Task<PipelineCreateResult> SubmitAsync(CancellationToken ct = default)
    {
        // A failed create comes back as result.Error rather than an exception; only a thrown
        // exception skips both branches below.
        var result = await _service.CreateAsync(Name, Description, ct).ConfigureAwait(true);
        await FrameSwitch.SwitchTo(Scene?.Dispatcher);
        if (result.Error is { } error)
        {
            _body.Error.Message = error;
            _body.Error.IsOpen = true;
            // Opening the InfoBar changes PreferredHeight, so the body is laid out again to make
            // room for the annotation.
            Layout();
            return result;
        }

        ClearError();
        // Created is non-null whenever Error is null, which the null-forgiving operator relies on.
        Created?.Invoke(result.Created!);
        Close();
        return result;
    }

    private void ClearError()
    {
        // Typing calls this on every keystroke; returning early avoids a relayout while nothing is
        // open.
        if (!_body.Error.IsOpen)
        {
            return;
        }
        _body.Error.IsOpen = false;
        _body.Error.Message = "";
        Layout();
    }

    /// <summary>The two fields, with the annotation under them when it is open.</summary>
    private sealed class Body : Panel, IDialogContent
    {
        private const float LabelH = 16;
        private const float FieldH = 30;
        private const float Gap = 6;
        private const float Block = 14;

        internal readonly TextBox NameBox = new() { Placeholder = "my-new-pipeline" };
        internal readonly TextBox DescBox = new() { Placeholder = "Optional" };
        internal readonly InfoBar Error = new()
        {
            Severity = InfoBarSeverity.Error,
            Title = "That name will not do",
            IsClosable = false,
            IsOpen = false,
            WrapMessage = true,
        };

        private readonly TextBlock _nameLabel = new() { FontSize = 12.5f, Text = "Name" };
        private readonly TextBlock _descLabel = new() { FontSize = 12.5f, Text = "Description" };

        public Body()
        {
            Children.Add(_nameLabel);
            Children.Add(NameBox);
            Children.Add(_descLabel);
            Children.Add(DescBox);
            Children.Add(Error);
        }

        /// <summary>
        /// 118 is the two labelled fields and their gaps; the InfoBar block is added only when open.
        /// </summary>
        public float PreferredHeight => 118 + (Error.IsOpen ? Block + ErrorHeight : 0);

        /// <summary>
        /// Measured at 408 before the first arrange, when Bounds has no width yet.
        /// </summary>
        private float ErrorHeight => Error.MeasuredHeight(Bounds.Width > 0 ? Bounds.Width : 408);

        public override void Layout()
        {
            var left = Bounds.Left;
            var width = Bounds.Width;
            var y = Bounds.Top;
            _nameLabel.Arrange(SKRect.Create(left, y, width, LabelH));
            y += LabelH + Gap;
            NameBox.Arrange(SKRect.Create(left, y, width, FieldH));
            y += FieldH + Block;
            _descLabel.Arrange(SKRect.Create(left, y, width, LabelH));
            y += LabelH + Gap;
            DescBox.Arrange(SKRect.Create(left, y, width, FieldH));
            y += FieldH;
            if (Error.IsOpen)
            {
                y += Block;
                Error.Arrange(SKRect.Create(left, y, width, ErrorHeight));
            }
            else
            {
                // A closed InfoBar is arranged into an empty rect so it keeps no stale area from
                // when it was open.
                Error.Arrange(SKRect.Empty);
            }
            base.Layout();
        }
    }
}
