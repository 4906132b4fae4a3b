using System.ComponentModel;
using System.Globalization;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A numeric field for the designer's size and position settings. A value
/// field with two spinner buttons, clamped to a range: <see cref="Value"/>
/// is a number, not text.
/// </summary>
public class NumericUpDown : UiElement
{
    private readonly InnerBox _textBox;
    private float _value;
    private float _minimum;
    private float _maximum = 100;

    /// <summary>The text size of the value field — the inner
    /// <see cref="Ixrito.TextBox"/>'s.</summary>
    [Description("Text size of the value field (the inner TextBox's).")]
    public float FontSize { get => _textBox.FontSize; set => _textBox.FontSize = value; }

    /// <summary>Take the standard control height, leaving width to the
    /// container. Off by default: a zero-size Bounds is the hide idiom.</summary>
    [Description("Take the standard control height, leaving width to the container. Off by default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    /// <summary>Width of the up/down spinner column; compact strips use ~16.</summary>
    [Description("Width of the up/down spinner column; compact strips use ~16.")]
    public float SpinnerWidth { get => _spinnerWidth; set => _spinnerWidth = Math.Max(10, value); }
    private float _spinnerWidth = 22;

    public NumericUpDown()
    {
        _textBox = new InnerBox(this);
        Children.Add(_textBox);
        Children.Add(new SpinButton(this, +1));
        Children.Add(new SpinButton(this, -1));
        RefreshText();
    }

    /// <summary>Current value; clamped to [<see cref="Minimum"/>,
    /// <see cref="Maximum"/>] — including when a bound moves onto it.</summary>
    [Description("Current value; clamped to [Minimum, Maximum] — including when a bound moves onto it.")]
    public float Value
    {
        get => _value;
        set
        {
            // Every assignment re-renders the text, even an unchanged one. This puts typed input
            // such as "007" or an out-of-range entry back into canonical form.
            var v = Clamp(value);
            if (v != _value)
            {
                _value = v;
                ValueChanged?.Invoke(v);
            }
            RefreshText();
        }
    }

    /// <summary>Lower end of the value range; raising it above
    /// <see cref="Value"/> pulls <see cref="Value"/> up to meet it.</summary>
    [Description("Lower end of the value range; raising it above Value pulls Value up to meet it.")]
    public float Minimum
    {
        get => _minimum;
        // Reassigning through Value re-clamps the current value to the new range.
        set { _minimum = value; Value = _value; }
    }

    /// <summary>Upper end of the value range; lowering it below
    /// <see cref="Value"/> pulls <see cref="Value"/> down to meet it.</summary>
    [Description("Upper end of the value range; lowering it below Value pulls Value down to meet it.")]
    public float Maximum
    {
        get => _maximum;
        // Reassigning through Value re-clamps the current value to the new range.
        set { _maximum = value; Value = _value; }
    }

    /// <summary>
    /// When the range is inverted, every value collapses to Maximum, which keeps Math.Clamp from
    /// throwing on min &gt; max.
    /// </summary>
    private float Clamp(float value) => _maximum < _minimum ? _maximum : Math.Clamp(value, _minimum, _maximum);

    /// <summary>Amount added/removed by one spinner step. Default 1.</summary>
    [Description("Amount added/removed by one spinner step.")]
    public float Step { get; set; } = 1;

    /// <summary>Maximum decimal places shown; trailing zeros are trimmed (8
    /// shows as "8", 10.5 as "10.5"). 0 (the default) shows whole numbers.</summary>
    [Description("Maximum decimal places shown; trailing zeros are trimmed (8 shows as \"8\", 10.5 as \"10.5\").")]
    public int Decimals { get; set; }

    /// <summary>Raised when <see cref="Value"/> changes, with the new value.</summary>
    [Description("Raised when Value changes, with the new value.")]
    public event Action<float>? ValueChanged;

    public override void Layout()
    {
        // A parked control keeps its zero-size bounds instead of growing to 28.
        if (AutoSize && !IsParked) SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28));
        // The field stops 4 short of the spinner column.
        _textBox.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width - SpinnerWidth - 4, Bounds.Height));
        float half = Bounds.Height / 2;
        // Children[1] is the up button and Children[2] is the down button, by the order in the
        // constructor. At height 28 each button is 13 tall, with a 2-pixel gap at the middle.
        Children[1].ArrangeExact(SKRect.Create(Bounds.Right - SpinnerWidth, Bounds.Top, SpinnerWidth, half - 1));
        Children[2].ArrangeExact(SKRect.Create(Bounds.Right - SpinnerWidth, Bounds.Top + half + 1, SpinnerWidth, half - 1));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas) { }

    /// <summary>
    /// Decimals 2 gives the format "0.##", so 10.5 shows as "10.5" and 8 as "8".
    /// </summary>
    private void RefreshText() => _textBox.Text = _value.ToString(
        Decimals > 0 ? "0." + new string('#', Decimals) : "0", CultureInfo.CurrentCulture);

    private void Commit()
    {
        // Text that does not parse is replaced by the current value, leaving Value unchanged.
        if (float.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed))
            Value = parsed;
        else RefreshText();
    }

    private void StepBy(int direction) => Value = _value + direction * Step;

    /// <summary>The value field, wired to parse-and-clamp on commit and on
    /// losing focus. Inherits <see cref="Ixrito.TextBox"/>'s keyboard
    /// handling, so none of that is duplicated here.</summary>
    private sealed class InnerBox : TextBox
    {
        private readonly NumericUpDown _owner;

        public InnerBox(NumericUpDown owner)
        {
            _owner = owner;
            Submitted += _ => owner.Commit();
        }

        protected internal override void OnFocusLost()
        {
            base.OnFocusLost();
            _owner.Commit();
        }
    }

    /// <summary>One spinner arrow — up (+1 × Step) or down (-1 × Step).</summary>
    private sealed class SpinButton : UiElement
    {
        /// <summary>
        /// Holding a button repeats after 0.4 s, at 15 steps per second.
        /// </summary>
        private const float RepeatDelay = 0.4f, RepeatInterval = 1f / 15;
        private readonly NumericUpDown _owner;
        private readonly int _direction;
        private float _heldTime, _repeatAccumulator;

        public SpinButton(NumericUpDown owner, int direction)
        {
            _owner = owner;
            _direction = direction;
        }

        protected internal override void OnPointerDown(PointerEvent e)
        {
            // Resetting here makes every new press wait out the full delay again.
            _heldTime = 0;
            _repeatAccumulator = 0;
            _owner.StepBy(_direction);
        }

        public override void Update(float deltaSeconds)
        {
            if (IsPressed)
            {
                _heldTime += deltaSeconds;
                if (_heldTime >= RepeatDelay)
                {
                    _repeatAccumulator += deltaSeconds;
                    // A loop rather than an if, so a long frame catches up. For example, 0.2 s of
                    // held time past the delay gives 3 steps.
                    while (_repeatAccumulator >= RepeatInterval)
                    {
                        _repeatAccumulator -= RepeatInterval;
                        _owner.StepBy(_direction);
                    }
                }
            }
            base.Update(deltaSeconds);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            bool enabled = IsEffectivelyEnabled;
            using var background = new SKPaint
            {
                Color = !enabled ? theme.Color.ControlDisabled
                    : IsPressed ? theme.Interaction.PressColor(theme.Color.Surface, theme.Color.Text, theme.Color.AccentPressed)
                    : IsHovered ? theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover)
                    : theme.Color.Surface,
                IsAntialias = true
            };
            canvas.DrawRoundRect(Bounds, 4, 4, background);

            using var arrow = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f,
                StrokeCap = SKStrokeCap.Round,
                Color = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled
            };
            float cx = Bounds.MidX, cy = Bounds.MidY;
            // The chevron points up for +1 and down for -1.
            float dy = _direction > 0 ? -2.5f : 2.5f;
            canvas.DrawLine(cx - 4, cy - dy, cx, cy + dy, arrow);
            canvas.DrawLine(cx, cy + dy, cx + 4, cy - dy, arrow);
        }
    }
}
