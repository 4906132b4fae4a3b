namespace Ixrito.Hosting;

/// <summary>
/// A host window that can be closed.
/// </summary>
public interface IIxritoHostWindow
{
    /// <summary>
    /// Closing is the only operation this interface requires of a host window.
    /// </summary>
    void Close();
}
