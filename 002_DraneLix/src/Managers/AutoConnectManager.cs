/*
 * Starts an auto-connect only when the parsed arguments hold a non-blank server address; otherwise
 * it returns an already completed task, so callers can always await it.
 */
using DraneLix.Services;
using System.Threading.Tasks;

namespace DraneLix.Managers;

public class AutoConnectManager(ArgumentsService argumentsService, AutoConnectService autoConnect) : IAutoConnectManager
{
    private readonly ArgumentsService _argumentsService = argumentsService;
    private readonly AutoConnectService _autoConnect = autoConnect;

    public Task TryAutoConnectAsync()
    {
        string? address = _argumentsService.ServerAddress;

        if (!string.IsNullOrWhiteSpace(address))
            return _autoConnect.ConnectToServer(address);

        return Task.CompletedTask;
    }
}
