/*
 * Turns a text command received from another instance into a command object and runs it with the
 * remaining words as arguments.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace DraneLix.Services.Mutex;

public class MutexCommandHandler
{
    public void HandleCommand(string command)
    {
        // Парсим строку, например "Connect 192.168.0.1:2302"
        var parts = command.Split(" ");
        var cmd = parts[0];
        var args = parts[1..];

        ExecuteCommand(cmd, args);
    }

    private void ExecuteCommand(string command, string[] args)
    {
        // Matching is case-sensitive, and unknown commands are ignored. Each command is resolved
        // from the application's service container on every call.
        IMutexCommand? cmd = command switch
        {
            "Connect" => App.HostApp.Services.GetRequiredService<ConnectCommand>(),
            "Restore" => App.HostApp.Services.GetRequiredService<RestoreWindowCommand>(),
            _ => null
        };

        cmd?.Execute(args);
    }
}
