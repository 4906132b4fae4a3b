/*
 * Declares the value types an animation channel uses and its easing curves.
 */
namespace Ixrito.Markup;

public enum ChannelKind
{
    Single,
    Double,
    Int32,
    Boolean,
}

public enum AnimationEasing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
}
