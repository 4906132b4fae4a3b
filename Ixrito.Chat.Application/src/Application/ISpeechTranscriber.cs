namespace Ixrito.Chat.Application;

/// <summary>Captures one take off the microphone, from <see cref="Start"/> to <see cref="Stop"/>.</summary>
public interface IAudioRecorder
{
    void Start();
    /// <summary>
    /// Ends the take begun by Start and hands back the whole clip in one piece.
    /// </summary>
    AudioClip Stop();
}

/// <summary>What one dictation produced.</summary>
public enum DictationOutcome
{
    /// <summary>
    /// NothingHeard and TooShort let the caller tell an empty transcript apart from a recording
    /// that was cut short.
    /// </summary>
    Text,
    NothingHeard,
    TooShort,

    /// <summary>The same as <see cref="Text"/>.</summary>
    Transcribed = Text,

    /// <summary>The same as <see cref="NothingHeard"/>.</summary>
    NoSpeech = NothingHeard
}
