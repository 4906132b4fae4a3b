using System;

namespace Ixrito.Reveal;

/// <summary>
/// The reveal's visibility gates as pure functions of time, so every surface
/// reads the same answers.
/// </summary>
public static class RevealGates
{
    /// <summary>
    /// How opaque the traced lines are: fully visible while the reveal runs,
    /// gone once the content phase is done or when there is no animation.
    /// </summary>
    public static float LineOpacity(float elapsed, float duration, float contentDone) =>
        duration <= 0f || elapsed >= contentDone ? 0f : 1f;

    /// <summary>
    /// How opaque a container's viewport chrome (zoom buttons, mode hint) is —
    /// off until node and edge tracing complete, reappearing the instant the
    /// captions begin. Zero-duration reveals show chrome immediately.
    /// </summary>
    public static float ChromeOpacity(float elapsed, float duration, float contentStart) =>
        duration <= 0f || elapsed >= contentStart ? 1f : 0f;

    /// <summary>
    /// How opaque a container's captions are — absent while its frame traces,
    /// easing in over the content phase. With no animation, captions are
    /// fully visible from the start.
    /// </summary>
    public static float ContentOpacity(float elapsed, float duration, float contentStart, float contentSeconds)
    {
        if (duration <= 0f)
        {
            return 1f;
        }

        // Before contentStart t clamps to zero, so captions stay hidden through tracing.
        float t = Math.Clamp((elapsed - contentStart) / contentSeconds, 0f, 1f);
        // Ease-out: t = 0.5 gives 0.75, fast at first then settling.
        return 1f - (1f - t) * (1f - t);
    }

    /// <summary>
    /// How far through a <paramref name="seconds"/>-long phase starting at
    /// <paramref name="start"/> the reveal is, zero to one. A zero-length
    /// phase commits the instant its start passes rather than dividing by zero.
    /// </summary>
    public static float Phase(float elapsed, float start, float seconds)
    {
        // With a zero-length phase the item jumps from zero to one the moment elapsed reaches
        // start.
        return seconds <= 0f ? (elapsed >= start ? 1f : 0f) : Math.Clamp((elapsed - start) / seconds, 0f, 1f);
    }

    /// <summary>
    /// When the <paramref name="index"/>-th item of a staggered pass starts,
    /// given the phase's own start.
    /// </summary>
    public static float StaggeredStart(float phaseStart, int index, float stagger)
    {
        return phaseStart + index * stagger;
    }

    /// <summary>
    /// When the last item of a staggered pass finishes — a phase starting at
    /// <paramref name="phaseStart"/> with
    /// <paramref name="count"/> paced items. An empty phase ends where it
    /// starts.
    /// </summary>
    public static float StaggeredEnd(float phaseStart, int count, float stagger, float seconds)
    {
        // Example: 5 items staggered 0.1 apart lasting 0.6 each, starting at 1 end at 1 + 0.4 +
        // 0.6 = 2.0.
        return count <= 0 ? phaseStart : phaseStart + (count - 1) * stagger + seconds;
    }
}
