using BriraBex.Application;

namespace BriraBex;

/// <summary>
/// A profile whose threads or communication names reach remote — Ixrito storage OR SMTP —
/// and that holds no environment name: one opener of such a profile
/// cannot say which store every thread in it talks to. What used to happen instead is that
/// the OTHER opener's world quietly won; now one named launch and one explicit variable end
/// it for all of them — including a serviced installation opened from a hand-started launch.
/// </summary>
public sealed class MissingEnvironmentException : InvalidOperationException
{
    public MissingEnvironmentException(DrayageAppOptions options)
        : base($"The profile at {options.DataDir} reaches remote but names no environment: set "
            + $"{HostSettingKeys.Environment} in its {ProfileHostSettings.FileName} (lower-case letters and digits), "
            + "or IXRITO_ENVIRONMENT, or open an isolated profile with --data-dir.")
    {
        DataDir = options.DataDir;
    }

    /// <summary>
    /// The profile folder whose settings lacked an environment name.
    /// </summary>
    public string DataDir { get; }
}
