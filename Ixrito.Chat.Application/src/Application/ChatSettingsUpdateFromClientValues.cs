/*
 * Declares three immutable records bundling chat setting values; several numeric-looking values
 * stay strings, so these records do no parsing or validation.
 */
namespace Ixrito.Chat.Application;

public sealed record DataSyncValues
    (bool Grounding, bool SyncToSpark, string KeepSessionDaysText, string CacheLimitMbText);

public sealed record AgentDefaultsValues
    (ChatInteractionMode Mode, bool AutoApproveReadOnly, bool RememberApprovals,
     string MaxToolCallsText, string ToolTimeoutText,
     IReadOnlyList<string> EnabledGrants, IReadOnlyList<string> OfferedGrants);

/// <summary>
/// The last three flags are nullable, so each can be null as well as true or false.
/// </summary>
public sealed record AdvancedValues
    (bool LogRawTraffic, bool KeepStreamTimings, string LogLevelText,
     string RequestTimeoutText, string ServerProbeText,
     bool TrustPinnedCertificate, bool? SplitView, bool? InlineFormRendering, bool? VoiceInput);
