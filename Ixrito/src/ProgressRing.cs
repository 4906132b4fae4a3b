using System;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A ring progress indicator. Indeterminate (default) spins a 270° arc; determinate draws the arc
/// to <see cref="Value"/> over [<see cref="Minimum"/>, <see cref="Maximum"/>], anchored at 12 o'clock.
/// </summary>
public class ProgressRing : UiElement
{
	private float _rotation;

	/// <summary>Spinning arc when true (default); determinate Value arc when false.</summary>
	[Description("Spinning arc when true (default); determinate Value arc when false.")]
	public bool IsIndeterminate { get; set; } = true;

	/// <summary>Lower end of the determinate range.</summary>
	[Description("Lower end of the determinate range.")]
	public float Minimum { get; set; } = 0f;

	/// <summary>Upper end of the determinate range.</summary>
	[Description("Upper end of the determinate range.")]
	public float Maximum { get; set; } = 100f;

	/// <summary>Determinate progress; clamped to [Minimum, Maximum].</summary>
	[Description("Determinate progress; clamped to [Minimum, Maximum].")]
	public float Value { get; set; } = 0f;

	/// <summary>Arc color; null follows the theme (Accent).</summary>
	[Description("Arc color; null follows the theme (Accent).")]
	public SKColor? Color { get; set; } = null;

	/// <summary>Ring stroke thickness.</summary>
	[Description("Ring stroke thickness.")]
	public float Thickness { get; set; } = 3f;

	/// <summary>Seconds per full revolution of the indeterminate arc.</summary>
	[Description("Seconds per full revolution of the indeterminate arc.")]
	public float RevolutionSeconds { get; set; } = 1.125f;

	public ProgressRing()
	{
		// The ring only displays state, so it never takes pointer input.
		IsHitTestVisible = false;
	}

	public override void Update(float deltaSeconds)
	{
		// A zero or negative RevolutionSeconds skips the advance, so the arc freezes instead of
		// dividing by zero.
		if (IsIndeterminate && !Theme.Current.Motion.IsReduced && RevolutionSeconds > 0f)
		{
			// Advances by degrees per second, e.g. 1.125 s per turn gives 320°/s; the modulo keeps
			// the angle in [0, 360) so it never grows without bound.
			_rotation = (_rotation + deltaSeconds * (360f / RevolutionSeconds)) % 360f;
		}
		base.Update(deltaSeconds);
	}

	protected override void OnDraw(SKCanvas canvas)
	{
		ThemeData theme = Theme.Current;
		// The stroke is centred on the path, so subtracting the full thickness leaves at least
		// half a stroke of margin inside Bounds.
		float radius = MathF.Min(Bounds.Width, Bounds.Height) / 2f - Thickness;
		if (radius <= 0)
		{
			return;
		}
		SKRect arcBounds = SKRect.Create(Bounds.MidX - radius, Bounds.MidY - radius, radius * 2f, radius * 2f);
		using var paint = new SKPaint
		{
			IsAntialias = true,
			Style = SKPaintStyle.Stroke,
			StrokeWidth = Thickness,
			StrokeCap = SKStrokeCap.Round,
			Color = theme.Color.TrackBackground
		};
		// The track is drawn first so the arc paints over it.
		canvas.DrawCircle(Bounds.MidX, Bounds.MidY, radius, paint);
		paint.Color = IsEffectivelyEnabled ? (Color ?? theme.Color.Accent) : theme.Color.AccentDisabled;
		if (IsIndeterminate)
		{
			canvas.DrawArc(arcBounds, _rotation, 270f, false, paint);
			return;
		}
		float range = Maximum - Minimum;
		// An empty or inverted range shows no progress; e.g. Value 25 over [0, 100] gives 0.25, a
		// 90° arc.
		float fraction = range > 0 ? Math.Clamp((Value - Minimum) / range, 0f, 1f) : 0f;
		if (fraction > 0f)
		{
			// Skia measures angles clockwise from 3 o'clock, so -90° starts the arc at 12 o'clock.
			canvas.DrawArc(arcBounds, -90f, fraction * 360f, false, paint);
		}
	}
}
