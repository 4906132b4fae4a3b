/*
 * Lists the wipe directions that WipePainter.Paint hands to ContentWipe.Strips.
 */
namespace Ixrito.Reveal
{
    public enum WipeDirection
    {
        LeftToRight,
        RightToLeft,
        TopToBottom,
        BottomToTop,
        InToOut,
        OutToIn,
        RandomInOut,
        RandomStraight,
        Random,
    }
}
