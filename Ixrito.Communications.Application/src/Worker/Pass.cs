namespace Ixrito.Communications.Application.Worker;

// What one cycle managed and what arrived instead.
public sealed record Pass(int Delivered, int Touched, int Replies, string? Error)
{
    public static Pass Nothing { get; } = new(0, 0, 0, null);

    public bool Failed => Error is not null;

    // Attempted but not delivered
    public int Refused => Touched - Delivered;

    /// <summary>
    /// A cycle with no fault, no attempts and no replies is not worth reporting.
    /// </summary>
    public bool WorthReporting => Failed || Touched > 0 || Replies > 0;
}
