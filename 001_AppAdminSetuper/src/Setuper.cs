/*
 * Writes registry keys under the classes root so that opening a "dzal:" URL starts the given
 * executable with the full URL as its argument.
 */
using Microsoft.Win32;

namespace AppAdminSetuper
{
    public class Setuper
    {
        public void RegisterCustomProtocol(string exePath)
        {
            using RegistryKey dzalKey = Registry.ClassesRoot.CreateSubKey("dzal");
            dzalKey.SetValue("", "URL:DayZ Launcher Protocol");
            // An empty "URL Protocol" value marks this key as a URL scheme rather than a file
            // type.
            dzalKey.SetValue("URL Protocol", "");

            using (RegistryKey iconKey = dzalKey.CreateSubKey("DefaultIcon"))
            {
                // ",1" picks icon resource index 1 from the executable.
                iconKey.SetValue("", $"\"{exePath}\",1");
            }

            using RegistryKey shellKey = dzalKey.CreateSubKey("shell");
            using (RegistryKey openKey = shellKey.CreateSubKey("open"))
            {
                using (RegistryKey commandKey = openKey.CreateSubKey("command"))
                {
                    // Windows replaces %1 with the invoked URL, and the quotes keep paths
                    // containing spaces as single arguments.
                    commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
                }
            }
        }
    }
}
