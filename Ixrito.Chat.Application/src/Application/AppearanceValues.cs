/*
 * Immutable value record of chat appearance settings; ReadingWidth may be null.
 */
namespace Ixrito.Chat.Application;

public sealed record AppearanceValues(
    float FontScale,
    int ThemeIndex,
    ChatDensity Density,
    float? ReadingWidth,
    bool ExpandActivityWhileRunning,
    bool ReduceMotion);
