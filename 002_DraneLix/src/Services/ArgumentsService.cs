using System;
using System.Text.RegularExpressions;

namespace DraneLix.Services
{
    public class ArgumentsService
    {
        // --connect ip:port
        public string? ServerAddress { get; private set; }
        public ArgumentsService()
        {
            var args = System.Environment.GetCommandLineArgs();
            if (args.Length == 0) {
                return;
            }
            
            // When "--connect" is joined with the next argument, that next argument is still
            // checked on its own in the following pass, unless the loop has already stopped.
            for (var i = 0; i < args.Length; i++)
            {
                // "--connect ip:port" given as two arguments is read as one.
                var arg = args[i].Equals("--connect", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length ? $"{args[i]} {args[i + 1]}" : args[i];
                if (TryParseConnectArgument(arg, out var address))
                {
                    ServerAddress = address;
                    break;
                }
            }
        }

        private bool TryParseConnectArgument(string arg, out string? address)
        {
            address = null;

            // Прямой аргумент --connect
            string pattern = @"^--connect\s*([^\s]+)$";
            var match = Regex.Match(arg, pattern, RegexOptions.IgnoreCase);

            if (match.Success)
            {
                address = match.Groups[1].Value;
                return true;
            }

            // Протокол dzal://
            string protocolPattern = @"^dzal://connect/(?<ip>[\d.]+):(?<port>\d+)$";
            var protocolMatch = Regex.Match(arg, protocolPattern, RegexOptions.IgnoreCase);

            if (protocolMatch.Success)
            {
                address = $"{protocolMatch.Groups["ip"].Value}:{protocolMatch.Groups["port"].Value}";
                return true;
            }

            return false;
        }
    }
}
