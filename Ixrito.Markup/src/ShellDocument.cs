namespace Ixrito.Markup;

/// <summary>
/// ShellDocument v1 — the object-model form of the shell markup: a parsed
/// shell tree IS a <see cref="ShellDocument"/>, made of header, rail, body
/// and footer.
/// </summary>
public sealed class ShellDocument
{
    /// <summary>
    /// No code here reads this version. Files are deserialized the same way whatever its value.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Machine name of the app; used as the title when the header has none.
    /// </summary>
    public string App { get; set; } = "";

    public ShellHeader Header { get; set; } = new();

    public ShellRail Rail { get; set; } = new();

    public ShellBody Body { get; set; } = new();

    public ShellFooter Footer { get; set; } = new();
}
