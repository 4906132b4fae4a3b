/*
 * Tests command-line parsing and the start gate. Parse refuses an unknown flag, --db, and
 * --data-dir without a value; with no flags, the data dir is the program's profile folder. Gate
 * picks Skip, SignIn or Connect from the connect flag, whether a database is known, and whether an
 * install connection is kept in the profile.
 */
using BriraBex.Application;

namespace BriraBex.Tests.Programs;

public sealed class LaunchTests
{
    private static string Profile() => Directory.CreateTempSubdirectory("profile").FullName;

    [Fact]
    public void Flags_refuse_what_the_program_does_not_know_and_read_data_dir_and_connect()
    {
        var bad = Assert.Throws<ArgumentException>(() => DrayageLaunch.Parse(["--bogus"], "drayage"));
        Assert.StartsWith("'--bogus' is not a flag of this program. Known: --data-dir, --db, --allow-remote, --connect", bad.Message);
        var db = Assert.Throws<ArgumentException>(() => DrayageLaunch.Parse(["--db", "mongodb://x"], "drayage"));
        Assert.StartsWith("'--db' is not a BriraBex flag: this app's connection is the profile's", db.Message);
        Assert.Throws<ArgumentException>(() => DrayageLaunch.Parse(["--data-dir"], "drayage"));

        var dir = Path.Combine(Profile(), "isolated");
        string[] args = ["--data-dir", dir, DrayageLaunch.ConnectFlag];
        var options = DrayageLaunch.Parse(args, "drayage");
        Assert.Equal((dir, false), (options.DataDir, options.ReachesRemote));
        // Connect reports only whether the connect flag is among the arguments.
        Assert.True(DrayageLaunch.Connect(args));
        Assert.False(DrayageLaunch.Connect(["--data-dir", dir]));
        Assert.Equal(DrayageAppOptions.ProfileFolder("drayage"), DrayageLaunch.Parse([], "drayage").DataDir);
    }

    [Fact]
    public void Gate_opens_a_machine_that_knows_a_database_unless_connect_else_signs_in_to_the_kept_install_or_connects()
    {
        var options = new DrayageAppOptions([], Profile());
        // Without a kept install, a known database without connect skips the start flow; the
        // connect flag or no database leads to Connect.
        Assert.Equal(StartGate.Skip, InstallStart.Gate(options, connect: false, () => true));
        Assert.Equal(StartGate.Connect, InstallStart.Gate(options, connect: true, () => true));
        Assert.Equal(StartGate.Connect, InstallStart.Gate(options, connect: false, () => false));

        // With a kept install, a known database without connect still skips; otherwise the person
        // signs in to the kept install instead of connecting anew.
        InstallConnectionStore.Write(options, InstallStartTests.Published);
        Assert.Equal(StartGate.Skip, InstallStart.Gate(options, connect: false, () => true));
        Assert.Equal(StartGate.SignIn, InstallStart.Gate(options, connect: true, () => true));
        Assert.Equal(StartGate.SignIn, InstallStart.Gate(options, connect: false, () => false));
    }
}
