/*
 * Splits one line received over the pipe into a command word and arguments, then runs the matching
 * IMutexCommand resolved from the host's services. "Connect" is the only recognised word; any
 * other word leaves the command null and nothing runs.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Services
{
    public class MutexCommandHandler
    {
        public void HandleCommand(string command)
        {
            var parts = command.Split(" ");
            var cmd = parts[0];
            var args = parts[1..];
            this.ExecuteCommand(cmd, args);
        }

        private void ExecuteCommand(string command, string[] args)
        {
            IMutexCommand executableCommand = command switch
            {
                "Connect" => App.HostApp.Services.GetRequiredService<ConnectCommand>(),
                _ => null
            };
            executableCommand?.Execute(args);
        }
    }
}
