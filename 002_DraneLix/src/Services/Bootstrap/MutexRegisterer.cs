/*
 * Decides at startup whether this process is the first instance by starting the mutex service. The
 * first instance starts listening for commands and Register returns true. A later instance
 * forwards either a Connect command built from the server address argument or Restore, then
 * requests shutdown with code 2 and returns false. Unregister stops the mutex.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DraneLix.Services.Mutex;
using Microsoft.Extensions.Logging;

namespace DraneLix.Services.Bootstrap;

public sealed record MutexRegisterResult(
    bool IsPrimaryInstance,
    string? ForwardedCommand = null);

/// <summary>
/// Registers single-instance mutex and forwards commands to the first instance.
/// Owns the lifecycle of <see cref="MutexService"/> through DI.
/// </summary>
public sealed class MutexRegisterer : IMutexRegisterer
{
    private const int ASFW_ANY = -1;
    private readonly ArgumentsService _args;
    private readonly ILogger<MutexRegisterer> _logger;
    private readonly MutexService _mutexService;
    private readonly IAppShoutdown _shoutdown;

    public MutexRegisterer(
        MutexService mutexService,
        ArgumentsService args,
        IAppShoutdown shoutdown,
        ILogger<MutexRegisterer> logger)
    {
        _mutexService = mutexService;
        _args = args;
        _shoutdown = shoutdown;
        _logger = logger;
    }

    public bool Register()
    {
        _logger.LogInformation("Starting mutex...");
        _mutexService.StartMutex();

        if (_mutexService.IsSingleLaunch())
        {
            _mutexService.StartMutexListening();
            _logger.LogInformation("Primary instance confirmed.");

            return true;
        }

        // ASFW_ANY lets any process set the foreground window, so the receiving instance can bring
        // its window forward.
        AllowSetForegroundWindow(ASFW_ANY);

        var forwarded = BuildForwardCommand();
        // An address that is missing or not in ip:port form yields Restore.
        var commandToSend = string.IsNullOrWhiteSpace(forwarded) ? "Restore" : forwarded;

        try
        {
            _mutexService.SendCommandToFirstInstance(commandToSend);
            _logger.LogInformation("Forwarded command to first instance: {Cmd}", commandToSend);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to forward command to first instance");
        }

        // Shutdown runs whether or not forwarding succeeded; a send failure is only logged.
        _shoutdown.Shutdown(2);

        return false;
    }

    public void Unregister()
    {
        try
        {
            _logger.LogInformation("Stopping mutex...");
            _mutexService.StopMutex();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stop mutex cleanly");
        }
    }

    private string? BuildForwardCommand()
    {
        var address = _args.ServerAddress;
        if (string.IsNullOrWhiteSpace(address))
            return null;

        // The ip group accepts only digits and dots, so host names or an address without a port
        // give null; a match is rewritten as "Connect ip:port".
        var match = Regex.Match(address, @"^(?<ip>[\d.]+):(?<port>\d+)$");
        if (match.Success)
            return $"Connect {match.Groups["ip"]}:{match.Groups["port"]}";

        return null;
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);
}
