/*
 * Creates or edits a trigger in a modal that starts blank or filled from an existing summary.
 * Save, or submitting the name box, builds a TriggerSummary from the fields and checks it with
 * TriggerService.Refuse. A refusal opens the body's error banner and lays the dialog out again.
 * Otherwise the summary is saved, the old entry is deleted on a rename, and Saved fires before the
 * dialog closes. The body's PreferredHeight grows by the banner's measured height while the banner
 * is open.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Application;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.DataFactory.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.DataFactory.Triggers;

/// <summary>
/// Create or edit a trigger — name, type, recurrence and whether it fires.
/// </summary>
public sealed class TriggerEditorDialog : Dialog
{
    private readonly TriggerService _service;
    private readonly PendingWork _pending;
    /// <summary>
    /// This is null when creating. When editing, it supplies the pipelines and next fire that are
    /// carried into the saved summary, and the old Id used to detect a rename.
    /// </summary>
    private readonly TriggerSummary? _original;
    private readonly Body _body;

    /// <summary>Called after the trigger has been stored.</summary>
    public event Action<TriggerSummary>? Saved;

    public Button SaveButton { get; }
    public Button CancelButton { get; }

    /// <summary>Why the last attempt would not save — or <c>null</c> while no reason is shown.</summary>
    public string? Error => _body.Error.IsOpen ? _body.Error.Message : null;

    public TriggerEditorDialog(TriggerService service, PendingWork pending, TriggerSummary? original)
    {
        _service = service;
        _pending = pending;
        _original = original;
        _body = new Body(original);

        Width = 440;
        Title = original is null ? "New trigger" : "Edit trigger";
        Content = _body;

        CancelButton = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        SaveButton = new Button { Text = "Save trigger", Variant = ButtonVariant.Primary };
        CancelButton.Clicked += Close;
        SaveButton.Clicked += () => _pending.Track(SubmitAsync());
        Buttons.Add(CancelButton);
        Buttons.Add(SaveButton);

        _body.NameBox.Submitted += _ => _pending.Track(SubmitAsync());

        // "Why this will not save" is shown after the first attempt; once one is shown,
        // the next keystroke clears it rather than waiting for a second submit.
        _body.NameBox.TextChanged += _ => ClearError();
        _body.RecurrenceBox.TextChanged += _ => ClearError();
    }

    /// <summary>Saves if the input allows it; otherwise says why.</summary>
    public async Task SubmitAsync(CancellationToken ct = default)
    {
        // Name and recurrence are trimmed before the check, so "  nightly  " is validated and
        // stored as "nightly". LastFire is always null here.
        var summary = new TriggerSummary(
            Id: _body.NameBox.Text.Trim(),
            Kind: _body.SelectedKind,
            Recurrence: _body.RecurrenceBox.Text.Trim(),
            Enabled: _body.EnabledToggle.IsOn,
            Pipelines: _original?.Pipelines ?? Array.Empty<string>(),
            NextFire: _original?.NextFire,
            LastFire: null);

        var refusal = TriggerService.Refuse(summary);
        if (refusal is not null)
        {
            _body.Error.Message = refusal;
            _body.Error.IsOpen = true;
            Layout(); // the banner is grid space the dialog has to give back
            return;
        }

        // Saving is reached only when Refuse returned null. A throw from SaveAsync or DeleteAsync
        // skips Saved and Close, which leaves the dialog open.
        var saved = await _service.SaveAsync(summary, ct);
        // A renamed trigger is stored under its new name, so the one under its old name is removed
        // rather than left to keep firing.
        if (_original is not null && _original.Id != summary.Id) await _service.DeleteAsync(_original.Id, ct);
        await FrameSwitch.SwitchTo(Scene?.Dispatcher);
        Saved?.Invoke(saved);
        Close();
    }

    private void ClearError()
    {
        // With no banner showing there is nothing to clear, so typing does not cause a layout pass
        // on each keystroke.
        if (!_body.Error.IsOpen) return;
        _body.Error.IsOpen = false;
        Layout();
    }

    private sealed class Body : Panel, IDialogContent
    {
        private const float LabelH = 16;
        private const float FieldH = 30;
        private const float Gap = 6;
        private const float Block = 14;

        internal readonly TextBox NameBox = new TextBox { Placeholder = "nightly-ledger" };
        internal readonly TextBox RecurrenceBox = new TextBox { Placeholder = "Daily 02:15 UTC" };
        internal readonly ComboBox TypeBox = new ComboBox();
        internal readonly ToggleSwitch EnabledToggle = new ToggleSwitch();
        internal readonly InfoBar Error = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            Title = "That will not save",
            IsClosable = false,
            IsOpen = false,
            WrapMessage = true,
        };

        private readonly TextBlock _nameLabel = new TextBlock { FontSize = 12.5f, Text = "Name" };
        private readonly TextBlock _typeLabel = new TextBlock { FontSize = 12.5f, Text = "Type" };
        private readonly TextBlock _recLabel = new TextBlock { FontSize = 12.5f, Text = "Recurrence" };
        private readonly TextBlock _enabledLabel = new TextBlock { FontSize = 12.5f, Text = "Enabled" };

        public Body(TriggerSummary? original)
        {
            TypeBox.Items.AddRange(new[] { "Schedule", "Tumbling", "Change feed", "Manual" });
            // The existing Kind is cast straight to a combo index, and SelectedKind casts the
            // index back the same way, so item order and enum order go together.
            TypeBox.SelectedIndex = original is null ? 0 : (int)original.Kind;

            NameBox.Text = original?.Id ?? "";
            RecurrenceBox.Text = original?.Recurrence ?? "";
            EnabledToggle.IsOn = original?.Enabled ?? true;

            Children.Add(_nameLabel);
            Children.Add(NameBox);
            Children.Add(_typeLabel);
            Children.Add(TypeBox);
            Children.Add(_recLabel);
            Children.Add(RecurrenceBox);
            Children.Add(_enabledLabel);
            Children.Add(EnabledToggle);
            Children.Add(Error);
        }

        /// <summary>
        /// Math.Max turns a negative SelectedIndex into 0, the first TriggerKind value.
        /// </summary>
        internal TriggerKind SelectedKind => (TriggerKind)Math.Max(0, TypeBox.SelectedIndex);

        /// <summary>
        /// 230 covers three label-and-field blocks at 66 each and the 22-point Enabled row, with 10
        /// to spare. An open banner adds Block and its measured height: 230 + 14 + 48 = 292 for a
        /// 48-point banner.
        /// </summary>
        public float PreferredHeight => 230f + (Error.IsOpen
            ? Block + Error.MeasuredHeight(BodyWidth)
            : 0f);

        /// <summary>
        /// Before the body has been arranged its width is 0, so the banner is measured at 408
        /// instead of at zero width.
        /// </summary>
        private float BodyWidth => Bounds.Width > 0 ? Bounds.Width : 408;

        public override void Layout()
        {
            var x = Bounds.Left;
            var w = Bounds.Width;
            var y = Bounds.Top;

            _nameLabel.Arrange(SKRect.Create(x, y, w, LabelH)); y += LabelH + Gap;
            NameBox.Arrange(SKRect.Create(x, y, w, FieldH)); y += FieldH + Block;

            _typeLabel.Arrange(SKRect.Create(x, y, w, LabelH)); y += LabelH + Gap;
            TypeBox.Arrange(SKRect.Create(x, y, w, FieldH)); y += FieldH + Block;

            _recLabel.Arrange(SKRect.Create(x, y, w, LabelH)); y += LabelH + Gap;
            RecurrenceBox.Arrange(SKRect.Create(x, y, w, FieldH)); y += FieldH + Block;

            _enabledLabel.Arrange(SKRect.Create(x, y, 120, LabelH));
            // The toggle starts 4 points above the label row, so its 24-point height is centred on
            // the 16-point label.
            EnabledToggle.Arrange(SKRect.Create(x + 130, y - 4, 44, 24)); y += LabelH + Gap;

            // The banner starts Block below the Enabled row. When closed it is arranged into an
            // empty rect, so it takes no space.
            if (Error.IsOpen)
                Error.Arrange(SKRect.Create(x, y + Block, w, Error.MeasuredHeight(w)));
            else
                Error.Arrange(default);

            base.Layout();
        }
    }
}
