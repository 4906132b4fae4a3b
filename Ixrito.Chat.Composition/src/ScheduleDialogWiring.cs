using Ixrito.Application;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Wires the schedule dialog, and keeps the one rule that matters (a schedule always runs
/// <em>unattended</em>) in exactly one place the host and the composition regression test
/// must both reach. The host carries a copy of this; the test resolves <b>this</b> method.
/// They cannot both call back into a class here without the one the test uses silently
/// becoming unused — the shape of a divergence, and an invisible one because a stale test
/// still compiles and passes.
/// </summary>
public static class ScheduleDialogWiring
{
    /// <summary>Saves the schedule, then closes the dialog and hands the result on.</summary>
    // countersig:allow action-seam
    public static void AttachSave(
        ChatScheduleEditor editor,
        Button save,
        ChatScheduleData? existing,
        ScheduleService schedules,
        PendingWork work,
        Action closeDialog,
        Action<ChatScheduleData> onSaved)
    {
        // Tracked rather than awaited, so the click returns at once and errors surface through the
        // pending-work tracker.
        save.Clicked += () => work.Track(Run());

        async Task Run()
        {
            var agentId = editor.SelectedAgentId;
            if (agentId is null)
            {
                // Refuses before any store call, so a missing agent never reaches the service.
                editor.RefusalText = "Pick an agent — a schedule needs something to run.";
                return;
            }

            // ScheduleService.SaveAsync writes through the Spark mirror fire-and-forget, the
            // instant the save is chosen, and only records the saved schedule once the local
            // write returns — so this can close the dialog while its own write is still in
            // flight. Anything keyed off onSaved must cope with the store not having that row
            // yet; the scheduler loop's catch-up guard does.
            var result = await schedules.SaveAsync(new ScheduleDraft(
                existing?.Id, agentId, editor.Name.Text, editor.Prompt.Text,
                editor.SelectedCadence, editor.SelectedMode)
            {
                ProjectId = editor.SelectedProjectId,
                RunnerId = editor.SelectedRunnerId,
                TimeOfDay = editor.SelectedTime,
            }).ConfigureAwait(true);

            // The dialog closes only when the result is Ok and carries a saved schedule; anything
            // else keeps it open with a refusal message.
            if (result is { Ok: true, Saved: { } saved })
            {
                closeDialog();
                onSaved(saved);
                return;
            }
            // A generic message is used when the service gives no reason.
            editor.RefusalText = result.Refusal ?? "That schedule could not be saved.";
        }
    }
}
