/*
 * Makes sure the "dzal" URL protocol under HKEY_CLASSES_ROOT opens the running executable. If it
 * does not, the code launches AppAdminSetuper.exe from the application folder through the
 * elevating "runas" verb, passing the current exe path as one quoted argument. LaunchSetup is the
 * entry point, and the registry check lets it return early without any elevation prompt once the
 * registration matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DraneLix.Services
{
    public class AdminSetuperService
    {
        public void LaunchSetup()
        {
            if (CheckupSetup())
            {
                return;
            }

            string setupPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppAdminSetuper.exe");
            string dzalPath = Process.GetCurrentProcess().MainModule!.FileName!;

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = setupPath,
                Arguments = $"\"{dzalPath}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Win32Exception is swallowed, for example when elevation is declined or the setup exe
            // cannot be started. The setup then simply does not run, and a later LaunchSetup call
            // tries again.
            try
            {
                Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }
        private bool IsCustomProtocolRegistered(string protocol)
        {
            using var key = Registry.ClassesRoot.OpenSubKey($"{protocol}\\shell\\open\\command");
            if (key == null)
                return false;

            string? currentCommand = key.GetValue("") as string;
            if (string.IsNullOrEmpty(currentCommand))
                return false;

            string commandPath;
            // The key's default value is the open command line. For "\"C:\\a b\\x.exe\" \"%1\""
            // the path is the text between the first two quotes; an unquoted command is cut at its
            // first space.
            if (currentCommand.StartsWith("\""))
            {
                int endQuote = currentCommand.IndexOf('"', 1);
                commandPath = currentCommand.Substring(1, endQuote - 1);
            }
            else
            {
                int spaceIndex = currentCommand.IndexOf(' ');
                if (spaceIndex > 0)
                    commandPath = currentCommand.Substring(0, spaceIndex);
                else
                    commandPath = currentCommand;
            }
            string correctPath = Process.GetCurrentProcess().MainModule!.FileName!;

            // Both paths go through Path.GetFullPath and are compared ignoring case, so
            // differences in letter case or relative segments still count as a match.
            return string.Equals(Path.GetFullPath(commandPath), Path.GetFullPath(correctPath), StringComparison.OrdinalIgnoreCase);
        }

        private bool CheckupSetup()
        {

            return IsCustomProtocolRegistered("dzal");
        }
    }
}
