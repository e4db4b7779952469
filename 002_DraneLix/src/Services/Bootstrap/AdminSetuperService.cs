/*
 * Checks whether the dzal URL protocol's registry open command points at the running executable.
 * If it does not, starts AppAdminSetuper.exe from the application folder with elevation and passes
 * it this executable's path. LaunchSetup relies on CheckupSetup for the check.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DraneLix.Services.Bootstrap;
public class AdminSetuperService : IAdminSetuperService
{
    public void LaunchSetup()
    {
        // Returns early when registration already matches this executable, so the elevation prompt
        // appears only while the protocol is missing or points elsewhere.
        if (CheckupSetup()) return;

        var setuperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppAdminSetuper.exe");
        var currentExe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(currentExe)) return;

        // The runas verb needs UseShellExecute to raise the elevation prompt. Quoting the path
        // keeps a folder with spaces as one argument.
        var startInfo = new ProcessStartInfo
        {
            FileName = setuperPath,
            Arguments = $"\"{currentExe}\"",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // A Win32Exception, such as from a declined elevation prompt, is swallowed and the app
        // continues unregistered.
        try
        {
            Process.Start(startInfo)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    private bool IsCustomProtocolRegistered(string protocol)
    {
        using var key = Registry.ClassesRoot.OpenSubKey($@"{protocol}\shell\open\command");
        if (key == null) return false;

        var command = key.GetValue("") as string;
        if (string.IsNullOrEmpty(command)) return false;

        string executablePath;
        // Example: "\"C:\App\DraneLix.exe\" \"%1\"" yields C:\App\DraneLix.exe. An unquoted
        // command is cut at its first space.
        if (command.StartsWith("\""))
        {
            int quoteEnd = command.IndexOf('"', 1);
            executablePath = command.Substring(1, quoteEnd - 1);
        }
        else
        {
            int spaceIndex = command.IndexOf(' ');
            executablePath = spaceIndex > 0 ? command.Substring(0, spaceIndex) : command;
        }

        var currentExe = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(currentExe)) return false;

        // Full paths are compared case-insensitively, so relative or differently cased registry
        // entries still match.
        return string.Equals(
            Path.GetFullPath(executablePath),
            Path.GetFullPath(currentExe),
            StringComparison.OrdinalIgnoreCase);
    }

    private bool CheckupSetup()
    {
        if(!IsCustomProtocolRegistered("dzal")) return false;
        return true;
    }
}
