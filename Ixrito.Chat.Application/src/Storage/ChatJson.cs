using Ixrito.Chat;
using System.Text.Json;

namespace Ixrito.Chat.Storage;

/// <summary>
/// System.Text.Json options for persisted chat objects.
/// </summary>
public static class ChatJson
{
    /// <summary>
    /// Camel-case names and indented output apply to every chat object written with these options,
    /// so changing either changes the on-disk shape.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
