/*
 * Lists the wipe styles that WipePainter.Paint hands to ContentWipe.Strips.
 */
namespace Ixrito.Reveal
{
    public enum WipeStyle
    {
        Fade,
        Hard,
        Gradient,
        Pixelate,
        Columns,
        Scatter,
    }
}
