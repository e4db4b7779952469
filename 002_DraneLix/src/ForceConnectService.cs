/*
 * Resolves a typed server address to a server record and hands it to the connection service. The
 * lookup first searches the in-memory store. An "ip:port" string is matched on game port and then
 * on query port; any other text is compared with the stored Address. The API service is asked only
 * when the store finds nothing, and if that also returns null ForceConnect throws
 * ArgumentException before any connection is attempted.
 */
using DraneLix.Services;
using DraneLix.Steam;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DraneLix
{
    public class ForceConnectService
    {
        private readonly ServerConnectionService _serverConnectionService;
        private readonly ServerStore _serverStore;
        private readonly ApiServersService _apiServersService;
        public ForceConnectService(
            ServerConnectionService serverConnectionService,
            ServerStore serverStore,
            ApiServersService apiServersService)
        {
            _serverConnectionService = serverConnectionService;
            _serverStore = serverStore;
            _apiServersService = apiServersService;
        }
        public async Task ForceConnect(string address)
        {
            var server = TryFindServer(address);
            if (server is null)
            {
                server = await _apiServersService.GetServerAsync(address);
            }
            if (server is null)
            {
                throw new ArgumentException("Server not found");
            }
            await _serverConnectionService.ConnectToServer(server);
        }

        private Servers.DayZServer? TryFindServer(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return null;
            }

            string trimmed = address.Trim();

            if (TryParseAddress(trimmed, out string ip, out ushort port))
            {
                // SingleOrDefault throws InvalidOperationException if two stored servers share
                // this ip and game port, so duplicates in the store surface as an exception rather
                // than one of them being picked.
                var gameMatch = _serverStore.Servers.SingleOrDefault(s =>
                    string.Equals(s.Ip, ip, StringComparison.OrdinalIgnoreCase) && s.GamePort == port);

                if (gameMatch is not null)
                {
                    return gameMatch;
                }

                return _serverStore.Servers.SingleOrDefault(s =>
                    string.Equals(s.Ip, ip, StringComparison.OrdinalIgnoreCase) && s.QueryPort == port);
            }

            // Input that is not exactly two colon-separated parts, such as a bare host name, is
            // compared verbatim after trimming and case-sensitively with Address.
            return _serverStore.Servers.SingleOrDefault(s => s.Address == trimmed);
        }

        private static bool TryParseAddress(string address, out string ip, out ushort port)
        {
            ip = string.Empty;
            port = 0;

            string[] parts = address.Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            ip = parts[0].Trim();
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }

            if (!ushort.TryParse(parts[1].Trim(), out port))
            {
                return false;
            }

            return port > 0;
        }
    }
}
