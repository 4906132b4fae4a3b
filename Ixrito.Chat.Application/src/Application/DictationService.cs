namespace Ixrito.Chat.Application;

/// <summary>
/// Turns a held-to-talk gesture into composed text. Pure orchestration over the recorder and
/// the transcriber abstractions; transcription, the only slow step, is async.
/// </summary>
public sealed class DictationService
{
    private readonly IAudioRecorder recorder;
    private readonly ISpeechTranscriber transcriber;

    public DictationService(IAudioRecorder recorder, ISpeechTranscriber transcriber)
    {
        this.recorder = recorder;
        this.transcriber = transcriber;
    }

    /// <summary>
    /// Not synchronized; Begin and EndAsync are expected from one gesture at a time.
    /// </summary>
    public bool IsRecording { get; private set; }

    /// <summary>Shortest clip worth transcribing. Under this, the "gesture" was a click and is
    /// not transcribed.</summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMilliseconds(300);

    /// <summary>RMS level below which a clip is treated as silence. It exists to skip a
    /// guaranteed-empty transcription, not to judge speech; the transcriber is the authority
    /// on what was said.</summary>
    public const double SilenceRms = 400;

    public void Begin()
    {
        // A repeated Begin while recording is ignored and does not restart the recorder.
        if (IsRecording) return;
        recorder.Start();
        IsRecording = true;
    }

    public async Task<DictationResult> EndAsync(CancellationToken ct)
    {
        // EndAsync without a matching Begin reports TooShort and does not touch the recorder.
        if (!IsRecording) return DictationResult.TooShort;
        // Cleared before Stop, so a throw from Stop still leaves the service ready for a new
        // Begin.
        IsRecording = false;

        AudioClip clip = recorder.Stop();

        // Duration is checked before loudness: a 200 ms click is TooShort even when loud.
        if (clip.Duration < MinimumDuration) return DictationResult.TooShort;
        if (clip.Rms < SilenceRms) return DictationResult.NothingHeard;

        var heard = (await transcriber.TranscribeAsync(clip, ct).ConfigureAwait(false)).Trim();
        // Whitespace-only transcripts count as NothingHeard, not as empty text.
        return heard.Length == 0 ? DictationResult.NothingHeard : new DictationResult(DictationOutcome.Text, heard);
    }
}
