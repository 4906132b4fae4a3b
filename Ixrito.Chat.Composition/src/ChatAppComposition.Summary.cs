namespace Ixrito.Chat.Composition;

/// <summary>
/// The Chat module's composition root: from `ChatAppOptions` to a running shell. It wires the
/// chat UIs with the application services and owns every streaming lifetime it starts.
/// </summary>
internal static partial class ChatAppComposition
{
}
