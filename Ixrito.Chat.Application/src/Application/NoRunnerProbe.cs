using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// The probe of a host that has no way to reach runners: it never gets a description, so every
/// runner reads as not answering.
/// </summary>
public sealed class NoRunnerProbe : IRunnerProbe
{
    public static readonly NoRunnerProbe Instance = new();

    private NoRunnerProbe()
    {
    }

    public Task<(IReadOnlyList<string> Models, int Capacity)?> DescribeAsync(RunnerData runner, CancellationToken ct) =>
        Task.FromResult<(IReadOnlyList<string> Models, int Capacity)?>(null);
}

/// <summary>
/// The launcher of a host that cannot start runs on its own: starting one fails with the reason,
/// which the scheduler records on the run it could not start.
/// </summary>
public sealed class NoRunLauncher : IRunLauncher
{
    public static readonly NoRunLauncher Instance = new();

    private NoRunLauncher()
    {
    }

    public Task<string> StartAsync(ChatScheduleData schedule, CancellationToken ct) =>
        Task.FromException<string>(new InvalidOperationException(
            "This app has no run launcher, so scheduled runs cannot start here."));
}
