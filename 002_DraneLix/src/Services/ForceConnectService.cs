/*
 * Turns an address string into a DayZServer and connects to it. The server list in ServerStore is
 * searched first. If that finds nothing, the API is queried, including the ports on either side of
 * the given one. If both lookups fail, an ArgumentException is thrown; otherwise the server goes
 * to ServerConnectionService.ConnectToServer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraneLix.DTO;
using DraneLix.Services.API;
using DraneLix.Services.stores;

namespace DraneLix.Services
{
    public class ForceConnectService
    {
        private readonly DraneLix.Services.API.ApiServersService _apiServersService;
        private readonly ServerConnectionService _serverConnectionService;
        private readonly DraneLix.Services.stores.ServerStore _serverStore;

        public ForceConnectService(ServerConnectionService serverConnectionService, DraneLix.Services.stores.ServerStore serverStore, DraneLix.Services.API.ApiServersService apiServersService)
        {
            _serverConnectionService = serverConnectionService;
            _serverStore = serverStore;
            _apiServersService = apiServersService;
        }
        public async Task ForceConnect(string address)
        {
            // A hit in the in-memory store avoids any API request.
            var knownServer = TryFindServer(address);
            if (knownServer is null)
            {
                knownServer = await TryFetchServer(address);
            }

            if (knownServer is null)
            {
                throw new System.ArgumentException("Server not found");
            }

            await _serverConnectionService.ConnectToServer(knownServer);
        }

        private DayZServer? TryFindServer(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return null;

            var trimmed = address.Trim();
            if (TryParseAddress(trimmed, out var ip, out var port))
            {
                var matchedServer = _serverStore.Servers.FirstOrDefault(s =>
                    string.Equals(s.Ip, ip, StringComparison.OrdinalIgnoreCase) && s.GamePort == port);
                return matchedServer ?? _serverStore.Servers.FirstOrDefault(s =>
                    string.Equals(s.Ip, ip, StringComparison.OrdinalIgnoreCase) && s.QueryPort == port);
            }

            // If the text is not ip:port, it must equal a stored Address exactly, with
            // case-sensitive matching after trimming.
            return _serverStore.Servers.FirstOrDefault(s => s.Address == trimmed);
        }

        private async Task<DayZServer?> TryFetchServer(string address)
        {
            // The untrimmed address is sent to the API as given.
            var direct = await _apiServersService.GetServerAsync(address);
            if (direct is not null) return direct;

            // try alternate port (GamePort <-> QueryPort)
            if (!TryParseAddress(address, out var ip, out var port))
                return null;

            var candidatePorts = new List<ushort>(2);
            // Tries port+1 and then port-1. For example, 2303 tries 2304 and then 2302. The guards
            // keep the ushort cast from wrapping: 65535 skips +1, and port 1 skips -1, which would
            // give 0.
            if (port < ushort.MaxValue) candidatePorts.Add((ushort)(port + 1));
            if (port > 1) candidatePorts.Add((ushort)(port - 1));

            foreach (var candidate in candidatePorts)
            {
                var candidateAddr = $"{ip}:{candidate}";
                var server = await _apiServersService.GetServerAsync(candidateAddr);
                if (server is null) continue;
                // A server found on a neighbouring port counts only if one of its own ports equals
                // the requested port, so an unrelated server there is skipped.
                if (server.GamePort == port || server.QueryPort == port)
                    return server;
            }

            return null;
        }

        private static bool TryParseAddress(string address, out string ip, out ushort port)
        {
            ip = string.Empty;
            port = 0;

            // The address must split into exactly two non-empty parts. "ip:" and IPv6 text with
            // several colons fail, and port 0 is rejected by the final check.
            var parts = address.Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return false;

            ip = parts[0].Trim();
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            if (!ushort.TryParse(parts[1].Trim(), out port))
                return false;

            return port > 0;
        }


    }
}
