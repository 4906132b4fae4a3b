namespace Ixrito.Drayage;

/// <summary>
/// Cards drawn over something that takes the click: a list's row slot, or a button sitting under
/// the card in the same cell. The card only shows; the pick lands on what is underneath.
/// </summary>
public static class PickableCards
{
    /// <summary>
    /// A list template that builds one card per item on every bind and lets the click through to
    /// the list's row, so selection and activation stay the list's own.
    /// </summary>
    public static ItemTemplate Template(Func<object, UiElement> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return ItemTemplate.FromFactory((item, _) => PassThrough(build(item)));
    }

    /// <summary>
    /// Takes the element and everything inside it out of hit-testing, so a pointer over it reaches
    /// whatever sits behind.
    /// </summary>
    public static UiElement PassThrough(UiElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var stack = new Stack<UiElement>([element]);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            node.IsHitTestVisible = false;
            foreach (var child in node.Children) stack.Push(child);
        }
        return element;
    }
}
