using BriraBex;
using BriraBex.Application;
using Microsoft.Extensions.Hosting;

// The service (ServiceApp): composes its manifest's headless modules through the host's one
// composition path, boots their stores, and runs the hosted services they register (the
// Communications worker among them) until it is stopped (Ctrl+C, SIGTERM).
var manifest = ServiceApp.Manifest;
DrayageAppOptions options;
try
{
    LaunchProfile.FromCommandLine(args, []);
    if (args.Contains("--db", StringComparer.Ordinal))
        throw new ArgumentException("'--db' is not a flag of the service: its connection is the profile's. Use '--data-dir <dir>' for an isolated profile.");
    options = DrayageAppOptions.FromCommandLine(args, manifest.ProfileDirectory);
}
catch (ArgumentException bad)
{
    Console.Error.WriteLine($"[{manifest.ProfileDirectory}] {bad.Message}");
    return 2;
}

var builder = Host.CreateApplicationBuilder();
try
{
    var context = HostComposition.AddHostCore(builder.Services, options);
    HostComposition.AddManifest(builder.Services, manifest, context);
}
catch (MissingEnvironmentException missing)
{
    Console.Error.WriteLine($"[{manifest.ProfileDirectory}] {missing.Message}");
    return 1;
}
HostComposition.AddFaultCapture(builder.Logging, manifest);

using var host = builder.Build();
Console.WriteLine($"[{manifest.ProfileDirectory}] {manifest.Title}, profile {options.DataDir}");
var seeds = await HostComposition.RunBootsAsync(host.Services,
    module => DrayageStorage.ComposedConnection(module, options), CancellationToken.None);
Console.WriteLine($"[{manifest.ProfileDirectory}] {HostComposition.BootLine(seeds)}");
await host.RunAsync();
return 0;
