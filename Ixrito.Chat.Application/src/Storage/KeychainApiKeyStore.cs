using System.ComponentModel;
using System.Diagnostics;

namespace Ixrito.Chat.Storage;

/// <summary>
/// The API key in the macOS login Keychain as a generic password — secrets never
/// touch logs or disk. The helper is a LaunchAgent in the user's GUI session,
/// where the login keychain is open, so this stays non-interactive.
///
/// Reads and writes go through the `security` tool (kept off this module's dependencies)
/// behind an injectable runner so the store's logic is testable off-Mac; a missing or
/// erroring runner degrades to "no key" rather than crashing the status view.
/// </summary>
public sealed class KeychainApiKeyStore : IApiKeyStore
{
    /// <summary>
    /// One service name scopes every item this store touches, so Load, Save and Delete only ever
    /// meet each other's entries, keyed apart by account id.
    /// </summary>
    private const string Service = "ixrito-chat";
    private readonly Func<string[], (int ExitCode, string Output)> _run;

    public KeychainApiKeyStore(Func<string[], (int ExitCode, string Output)>? runner = null)
        => _run = runner ?? RunSecurity;

    public string? Load(string accountId)
    {
        // `security` exits 44 when the item is absent — a clean "no key".
        var (code, output) = _run(["find-generic-password", "-s", Service, "-a", accountId, "-w"]);
        // Any non-zero exit, the -1 from a failed spawn included, reads as "no key"; Trim drops
        // the newline that -w output ends with.
        var key = code == 0 ? output.Trim() : null;
        // A stored empty or whitespace-only value is treated the same as an absent item.
        return string.IsNullOrEmpty(key) ? null : key;
    }

    public void Save(string accountId, string apiKey)
        // -U updates an existing item rather than failing with "already exists".
        // NOTE: the value reaches `security`'s argv, so a transiently root-owned
        // helper (sudo run) could read it from the process table.
        => _run(["add-generic-password", "-U", "-s", Service, "-a", accountId, "-w", apiKey]);

    /// <summary>
    /// The exit code is ignored, so deleting an account with no item is a silent no-op.
    /// </summary>
    public void Delete(string accountId)
        => _run(["delete-generic-password", "-s", Service, "-a", accountId]);

    private static (int ExitCode, string Output) RunSecurity(string[] args)
    {
        var info = new ProcessStartInfo("security")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        try
        {
            // ArgumentList passes each value as its own argument, so spaces or quotes in an
            // account id or key are never reparsed by a shell.
            using var process = Process.Start(info)!;
            // Stdout is drained before waiting so a full pipe cannot stall the child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return (process.ExitCode, output);
        }
        // No security tool off-Mac, or it could not be spawned.
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return (-1, "");
        }
    }
}
