using Ixrito.Application;
using Ixrito.Chat.Application;

namespace Ixrito.Chat.Composition;

/// <summary>Presses the dictate affordance drives, shared by every chat surface: hold to talk,
/// stop, drop the spoken text in as if typed — or send it, per device behavior.</summary>
/// <remarks>
/// Two surfaces speak chat — a channel pane and the home panel — and each is wired on its own.
/// This method only connects panel events to the service, task-tracked so tests can await
/// recognition.
/// </remarks>
public static class DictationWiring
{
    /// <summary>The channel pane.</summary>
    public static void Attach(
        ChatPanel pane,
        DictationService dictation,
        Func<bool> sendImmediately,
        PendingWork work,
        FrameDispatcher dispatcher)
    {
        pane.DictationPressed += () => Begin(pane, dictation);
        // The release is tracked so tests can await recognition; without tracking, its exceptions
        // would go unobserved.
        pane.DictationReleased += () => work.Track(FinishAsync(pane, dictation, sendImmediately, dispatcher));
    }

    /// <summary>The home panel.</summary>
    public static void Attach(
        ChatHomePage home,
        DictationService dictation,
        Func<bool> sendImmediately,
        PendingWork work,
        FrameDispatcher dispatcher)
    {
        home.DictationPressed += () => Begin(home, dictation);
        home.DictationReleased += () => work.Track(FinishAsync(home, dictation, sendImmediately, dispatcher));
    }

    private static void Begin(IDictationSurface surface, DictationService dictation)
    {
        try
        {
            // If Begin throws InvalidOperationException, the surface never enters Recording and
            // shows the message instead, and the later release then sees IsRecording false and
            // returns early.
            dictation.Begin();
            surface.ShowDictation(DictationState.Recording);
        }
        catch (InvalidOperationException ex)
        {
            surface.ShowDictationNotice(ex.Message);
        }
    }

    // The continuation back marshals onto the frame thread the surfaces live on.
    private static async Task FinishAsync(
        IDictationSurface pane,
        DictationService dictation,
        Func<bool> sendImmediately,
        FrameDispatcher dispatcher)
    {
        // Releasing without an active recording must not call EndAsync.
        if (!dictation.IsRecording)
        {
            return; // The press was swallowed (unavailable) or raced a teardown.
        }
        pane.ShowDictation(DictationState.Transcribing);

        try
        {
            // Recognition is not cancelled by this path, even if the surface is torn down
            // meanwhile.
            var result = await dictation.EndAsync(CancellationToken.None);

            // Same thread the frame-paced work drains to: one unrefreshed write the next
            // paint picks up.
            ((SynchronizationContext)dispatcher).Post(_ =>
            {
                switch (result.Outcome)
                {
                    case DictationOutcome.Transcribed:
                        // Text is taken as non-null only for the Transcribed outcome, and
                        // sendImmediately is read at this point, so the current device behavior
                        // decides between sending and inserting.
                        pane.AcceptDictation(result.Text!, sendImmediately());
                        break;
                    case DictationOutcome.NoSpeech:
                        pane.ShowDictationNotice("Nothing heard — hold Dictate and speak, then let go");
                        break;
                    default:
                        // Any other outcome just returns the surface to Idle with no notice.
                        pane.ShowDictation(DictationState.Idle);
                        break;
                }
            }, null);
        }
        catch (Exception ex)
        {
            ((SynchronizationContext)dispatcher).Post(_ => pane.ShowDictationNotice("Dictation failed: " + ex.Message), null);
            // Rethrown after queuing the notice so the tracked task faults and awaiting tests see
            // the failure.
            throw;
        }
    }
}
