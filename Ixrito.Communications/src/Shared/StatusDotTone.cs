/*
 * Lists the four tones a status dot can take.
 */
using SkiaSharp;

namespace Ixrito.Communications.Shared;

public enum StatusDotTone
{
    Pass,
    Waiting,
    RefusedByThem,
    FailedByUs
}
