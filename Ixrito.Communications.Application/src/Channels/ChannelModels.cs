using System.Collections.Generic;

namespace Ixrito.Communications.Application.Channels;

/// <summary>A configured channel as the Channels screen lists it.</summary>
public sealed record Channel(string Id, string Name, string Transport, bool Enabled)
{
    public string? PausedReason { get; init; }

    public double AcceptedPerMinute { get; init; }

    /// <summary>
    /// Empty rather than null when no samples are set.
    /// </summary>
    public IReadOnlyList<double> Throughput { get; init; } = [];

    /// <summary>
    /// A paused channel stays Enabled yet does not send; both conditions must hold.
    /// </summary>
    public bool IsSending => Enabled && PausedReason is null;

    /// <summary>
    /// Leaves Enabled unchanged and replaces any earlier reason.
    /// </summary>
    public Channel Pause(string reason) => this with { PausedReason = reason };

    /// <summary>
    /// Enabling also clears any pause reason, so a re-enabled channel sends at once; disabling
    /// leaves PausedReason untouched.
    /// </summary>
    public Channel SetEnabled(bool enabled) => enabled
        ? this with { Enabled = true, PausedReason = null }
        : this with { Enabled = false };
}

/// <summary>One field's validation result.</summary>
public sealed record FieldError(string Field, string Message);

/// <summary>
/// What a credential field shows for a set value: the value is never read
/// back, only a mask and the action that replaces it.
/// </summary>
public sealed record CredentialView(bool IsSet, string Display, bool CanReplace, string Refusal);

/// <summary>Outcome of a save, including why nothing was saved.</summary>
public sealed record ConnectionSaveResult(
    bool Saved,
    IReadOnlyList<FieldError> Errors,
    ChannelConnection Connection)
{
    /// <summary>The footer text the Provider dialog shows.</summary>
    public string? Footer => Errors.Count == 0
        ? null
        : $"{Errors.Count} {(Errors.Count == 1 ? "field needs" : "fields need")} fixing before Save — {Errors[0].Message}";
}
