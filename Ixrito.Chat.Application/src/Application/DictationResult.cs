namespace Ixrito.Chat.Application;

/// <summary>What one dictation produced: its outcome and, for <see cref="DictationOutcome.Text"/>, the words.</summary>
public sealed record DictationResult(DictationOutcome Outcome, string? Text = null)
{
    /// <summary>The gesture was a click, or ended without a recording.</summary>
    public static readonly DictationResult TooShort = new(DictationOutcome.TooShort);

    /// <summary>The clip was silence, or the transcriber heard no words in it.</summary>
    public static readonly DictationResult NothingHeard = new(DictationOutcome.NothingHeard);
}
