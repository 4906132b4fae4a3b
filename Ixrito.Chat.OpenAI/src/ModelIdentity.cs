namespace Ixrito.Chat.OpenAI;

/// <summary>
/// The model names the Spark server reports for its in-house launch scripts, so a switch
/// position and the model the server then serves are spelled once.
/// </summary>
public static class ModelIdentity
{
    public const string LaggedReadBrain = "lagged-read-brain";
    public const string LaggedJournal = "lagged-journal";
    public const string LaggedJournalThinkingCameraLogsArmed = "lagged-journal-thinking-camera-logs-armed";

    public const string LaggedBrainBase = "lagged-brain-base";
    public const string LaggedBrainSpeed = "lagged-brain-speed";
    public const string LaggedBrainMinifi = "lagged-brain-minifi";
    public const string LaggedBrainSpeedMinifi = "lagged-brain-speed-minifi";

    public const string LaggedJournalBase = "lagged-journal-base";
    public const string LaggedJournalSpeed = "lagged-journal-speed";
    public const string LaggedJournalMinifi = "lagged-journal-minifi";
    public const string LaggedJournalSpeedMinifi = "lagged-journal-speed-minifi";

    public const string HarmonyPack14bFp8 = "HarmonyPack-14B-FP8";
    public const string HarmonyPack14bFp8Prefill = "HarmonyPack-14B-FP8-prefill";
    public const string HarmonyPack14bFp8Decode = "HarmonyPack-14B-FP8-decode";
}
