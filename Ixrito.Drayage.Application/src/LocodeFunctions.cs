namespace Ixrito.Drayage.Application;

/// <summary>
/// The UN/LOCODE functions column, taken apart into what that one letter
/// per flag says.
/// </summary>
[Flags]
public enum LocodeFunctions
{
    None = 0,
    /// <summary>
    /// Flags combine bitwise: a place that is both port and rail is Port | Rail, value 3.
    /// </summary>
    Port = 1,
    Rail = 2,
    Multimodal = 4
}
