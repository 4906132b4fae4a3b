using Ixrito.Communications.Application.Hosting;
using Ixrito.Persistence;

namespace Ixrito.Communications.Storage;

/// <summary>
/// Communications boot configuration. <paramref name="Smtp"/> bundles the
/// SMTP delivery settings from <see cref="SmtpSeedOptions"/>.
/// </summary>
public sealed record CommunicationsBootOptions(
    TimeSpan? MessageRetention,
    SmtpSeedOptions Smtp
)
{
    /// <summary>
    /// Environment is read at each call; retention comes from the named variable and the SMTP
    /// settings from SmtpSeedOptions.
    /// </summary>
    public static CommunicationsBootOptions FromEnvironment() => new(
        MessageRetention: DocumentRetention.FromEnvironment(
            "IXRITO_COMMUNICATIONS_MESSAGE_TTL_DAYS"),
        Smtp: SmtpSeedOptions.FromEnvironment());
}
