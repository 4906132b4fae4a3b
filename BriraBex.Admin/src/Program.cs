/*
 * Parses the admin app's launch options, then runs the host with a scene factory that begins
 * startup.
 */
using System;
using Ixrito.Hosting;
using Ixrito.Identity;
using BriraBex;
using BriraBex.Application;

internal class Program
{
    private static int Main(string[] args)
    {
        var manifest = DrayageApps.Admin;
        DrayageAppOptions options;
        // Bad arguments print to stderr and exit with code 2 before the host starts.
        try { options = DrayageLaunch.Parse(args, manifest.ProfileDirectory); }
        catch (ArgumentException ex) { Console.Error.WriteLine($"[brirabex-admin] {ex.Message}"); return 2; }
        // Stays null until BeginAsync completes, so the getter passed to HostOptions returns null
        // if called earlier.
        DrayageStartup? startup = null;
        IxritoHost.Run(
            async () => (startup = await DrayageStartup.BeginAsync(manifest, options,
                DrayageLaunch.Connect(args))).Scene,
            DrayageAppComposition.HostOptions(manifest, () => startup!));
        return 0;
    }
}
