/*
 * Registers a custom URL protocol for the executable path given as the first argument; with no
 * arguments, nothing happens.
 */
namespace AppAdminSetuper
{
    internal class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                string exePath = args[0];
                Setuper setuper = new();
                setuper.RegisterCustomProtocol(exePath);
            }
        }
    }
}
