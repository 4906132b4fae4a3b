/*
 * Shows a native open, save or folder dialog by running a platform command-line tool, and returns
 * the chosen path or null. Each public method first passes the starting directory through
 * ValidDirectory. It then builds a script or argument list for whichever of macOS, Linux or
 * Windows is running, escaping any text that lands inside a script string literal. All three hand
 * the command to Run, which collects the tool's standard output, so a cancel, a failure or an
 * unsupported platform each come back as null.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Ixrito.Hosting;

/// <summary>Shell CLI dialogs: osascript on macOS, zenity on Linux, PowerShell on Windows.</summary>
public sealed class ShellFileDialogService : IFileDialogService
{
    public string? OpenFile(string title, string? extension = null, string? initialDirectory = null)
    {
        // A null or nonexistent directory becomes null here, so the dialog opens at the tool's own
        // default location.
        string? directory = ValidDirectory(initialDirectory);
        if (OperatingSystem.IsMacOS())
        {
            // AppleScript's "of type" takes a list, and the doubled braces in the interpolated
            // string render as literal braces around it.
            string ofType = extension == null ? "" : $" of type {{\"{AppleScriptText(extension)}\"}}";
            string location = directory == null ? "" : $" default location POSIX file \"{AppleScriptText(directory)}\"";
            return Run("osascript", "-e", $"POSIX path of (choose file with prompt \"{AppleScriptText(title)}\"{ofType}{location})");
        }
        if (OperatingSystem.IsLinux())
        {
            // The trailing slash makes zenity open inside the folder rather than treat its path as
            // a file name.
            return directory == null
                ? Run("zenity", "--file-selection", "--title=" + title)
                : Run("zenity", "--file-selection", "--title=" + title, "--filename=" + directory + "/");
        }
        if (OperatingSystem.IsWindows())
        {
            string location = directory == null ? "" : $"$d.InitialDirectory = '{PowerShellText(directory)}'; ";
            // -STA is passed because Windows Forms dialogs need a single-threaded apartment. The
            // script prints a path only when the user confirms, so a cancel yields empty output.
            return Run("powershell", "-STA", "-NoProfile", "-Command",
                "Add-Type -AssemblyName System.Windows.Forms; " +
                "$d = New-Object System.Windows.Forms.OpenFileDialog; " +
                location +
                "if ($d.ShowDialog() -eq 'OK') { $d.FileName }");
        }
        // Any other platform has no dialog tool here, so the caller gets null, the same as for a
        // cancel.
        return null;
    }

    public string? SaveFile(string title, string suggestedName, string? initialDirectory = null)
    {
        string? directory = ValidDirectory(initialDirectory);
        if (OperatingSystem.IsMacOS())
        {
            string location = directory == null ? "" : $" default location POSIX file \"{AppleScriptText(directory)}\"";
            // "choose file name" asks for a name that need not exist yet, and POSIX path turns the
            // answer into a slash-separated path.
            return Run("osascript", "-e",
                $"POSIX path of (choose file name with prompt \"{AppleScriptText(title)}\" default name \"{AppleScriptText(suggestedName)}\"{location})");
        }
        if (OperatingSystem.IsLinux())
        {
            // zenity does not confirm an existing file, so ask for it.
            string target = directory == null ? suggestedName : directory + "/" + suggestedName;
            return Run("zenity", "--file-selection", "--save", "--confirm-overwrite", "--title=" + title, "--filename=" + target);
        }
        if (OperatingSystem.IsWindows())
        {
            string location = directory == null ? "" : $"$d.InitialDirectory = '{PowerShellText(directory)}'; ";
            // The suggested name sits inside a single-quoted PowerShell string, so its quotes are
            // doubled first; for example, it's.txt becomes it''s.txt.
            return Run("powershell", "-STA", "-NoProfile", "-Command",
                "Add-Type -AssemblyName System.Windows.Forms; " +
                "$d = New-Object System.Windows.Forms.SaveFileDialog; " +
                location +
                $"$d.FileName = '{PowerShellText(suggestedName)}'; " +
                $"if ($d.ShowDialog() -eq 'OK') {{ $d.FileName }}");
        }
        return null;
    }

    public string? PickFolder(string title, string? initialDirectory = null)
    {
        string? directory = ValidDirectory(initialDirectory);
        if (OperatingSystem.IsMacOS())
        {
            string location = directory == null ? "" : $" default location POSIX file \"{AppleScriptText(directory)}\"";
            return Run("osascript", "-e", $"POSIX path of (choose folder with prompt \"{AppleScriptText(title)}\"{location})");
        }
        if (OperatingSystem.IsLinux())
        {
            return directory == null
                ? Run("zenity", "--file-selection", "--directory", "--title=" + title)
                : Run("zenity", "--file-selection", "--directory", "--title=" + title, "--filename=" + directory + "/");
        }
        if (OperatingSystem.IsWindows())
        {
            string location = directory == null ? "" : $"$d.SelectedPath = '{PowerShellText(directory)}'; ";
            return Run("powershell", "-STA", "-NoProfile", "-Command",
                "Add-Type -AssemblyName System.Windows.Forms; " +
                "$d = New-Object System.Windows.Forms.FolderBrowserDialog; " +
                location +
                "if ($d.ShowDialog() -eq 'OK') { $d.SelectedPath }");
        }
        return null;
    }

    /// <summary>
    /// For example, an existing relative "docs" becomes an absolute path resolved against the
    /// current directory.
    /// </summary>
    private static string? ValidDirectory(string? directory) =>
        directory != null && Directory.Exists(directory) ? Path.GetFullPath(directory) : null;

    // Text placed inside an AppleScript double-quoted string literal.
    private static string? AppleScriptText(string? value) =>
        value?.Replace("\\", "\\\\").Replace("\"", "\\\"");

    // Text placed inside a PowerShell single-quoted string; PowerShell also treats typographic single quotes as quotes.
    private static string? PowerShellText(string? value) =>
        value == null ? null : Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");

    /// <summary>
    /// Returns the trimmed standard output only for a zero exit with text; every other outcome,
    /// including an exception, gives null.
    /// </summary>
    private static string? Run(string command, params string[] arguments)
    {
        try
        {
            ProcessStartInfo start = new(command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // ArgumentList quotes each argument itself and never splits a scripting fragment.
            foreach (string argument in arguments)
            {
                // Each argument reaches the tool as one argv entry, so a space or quote in a title
                // or path needs no shell escaping.
                start.ArgumentList.Add(argument);
            }
            using Process? process = Process.Start(start);
            if (process == null)
            {
                return null;
            }
            // All output is read before WaitForExit so the child cannot stall on a full output
            // pipe. Trim drops the trailing newline the tools print after the path.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            // A cancelled dialog exits non-zero and prints nothing.
            return process.ExitCode == 0 && output.Length > 0 ? output : null;
        }
        catch (Exception)
        {
            // A tool that is not installed makes Process.Start throw, and that ends here as no
            // selection.
            return null;
        }
    }
}
