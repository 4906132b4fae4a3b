/*
 * Parses the arguments against the user manifest's profile directory, exits with 2 on an
 * ArgumentException, and otherwise runs the host on the started scene, returning 0.
 */
using System;
using Ixrito.Hosting;
using BriraBex;
using BriraBex.Application;

internal class Program
{
    private static int Main(string[] args)
    {
        var manifest = DrayageApps.User;
        DrayageAppOptions options;
        try
        {
            options = DrayageLaunch.Parse(args, manifest.ProfileDirectory);
        }
        catch (ArgumentException bad)
        {
            Console.Error.WriteLine($"[brirabex] {bad.Message}");
            return 2;
        }

        // Both lambdas share this variable, so the host-options callback sees null until the scene
        // factory has assigned it.
        DrayageStartup startup = null;
        IxritoHost.Run(
            async () =>
            {
                startup = await DrayageStartup.BeginAsync(manifest, options, DrayageLaunch.Connect(args), null, null, null, null);
                return startup.Scene;
            },
            DrayageAppComposition.HostOptions(manifest, () => startup));
        return 0;
    }
}
