using System;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Motion math for toolkit-owned animations. Pure and stateless: every owner keeps its own clock and calls these once per frame with the frame delta — easings shape a 0..1 parameter, smoothing pursues a target at a duration-derived rate, lerps blend by that parameter.
/// </summary>
public static class Easing
{
	/// <summary>The identity parameter curve: constant-rate progress.</summary>
	public static float Linear(float t) => t;

	/// <summary>Entrances: fast start, gentle land.</summary>
	public static float DecelerateCubic(float t) => 1 - (1 - t) * (1 - t) * (1 - t);

	/// <summary>Exits: gentle start, emphatic end — the mirror path for animating back out.</summary>
	public static float AccelerateCubic(float t) => t * t * t;

	/// <summary>A quintic decelerate: a far stronger launch that settles much longer, for surfaces that should *arrive* with presence. Deliberately steeper than DecelerateCubic.</summary>
	public static float EmphasizedDecelerate(float t) => 1 - MathF.Pow(1 - t, 5f);

	/// <summary>Maps the easing style onto a curve: emphasized → EmphasizedDecelerate, any other style → DecelerateCubic.</summary>
	public static float Entrance(EasingStyle style, float t) => style == EasingStyle.Emphasized ? EmphasizedDecelerate(t) : DecelerateCubic(t);

	/// <summary>Acceleration from rest.</summary>
	public static float QuadraticIn(float t) => t * t;

	/// <summary>Deceleration into rest. Front-loaded: half the travel lands by 0.3 of the duration.</summary>
	public static float QuadraticOut(float t) => 1 - (1 - t) * (1 - t);

	/// <summary>Ease-in-out hermite.</summary>
	public static float Smoothstep(float t) => t * t * (3 - 2 * t);
}

/// <summary>
/// Stateless frame helpers; each caller keeps its own current value between frames.
/// </summary>
public static class Animation
{
	/// <summary>Exponential approach toward target at a duration-derived rate: progress asymptotically closes (1 - 1/e^4.6) of the remaining gap in durationSeconds. The rate is specified so the ~1% remainder crosses at exactly durationSeconds — smooth continuous-target pursuit, especially across discontinuous target jumps. Zero/negative duration snaps to target.</summary>
	public static float Approach(float current, float target, float deltaSeconds, float durationSeconds)
		=> durationSeconds <= 0 ? target : target + (current - target) * MathF.Exp(-4.6f * deltaSeconds / durationSeconds);

	/// <summary>Linear SKColor blend per channel including alpha; t is clamped to [0,1].</summary>
	public static SKColor Lerp(SKColor from, SKColor to, float t)
	{
		// The clamp keeps every channel inside 0 to 255 before the byte cast, which truncates
		// rather than rounds.
		t = Math.Clamp(t, 0, 1);
		return new SKColor(
			(byte)(from.Red + (to.Red - from.Red) * t),
			(byte)(from.Green + (to.Green - from.Green) * t),
			(byte)(from.Blue + (to.Blue - from.Blue) * t),
			(byte)(from.Alpha + (to.Alpha - from.Alpha) * t));
	}
}
