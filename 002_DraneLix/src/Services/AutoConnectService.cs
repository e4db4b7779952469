/*
 * Hands the address straight to ForceConnectService, so errors such as its "Server not found"
 * ArgumentException reach the caller of ConnectToServer unchanged.
 */
using DraneLix.DTO;
using DraneLix.Services.API;
using DraneLix.Services.stores;
using System.Threading.Tasks;

namespace DraneLix.Services
{
    public class AutoConnectService
    {
        private readonly ForceConnectService _forceConnectService;
        public AutoConnectService(ForceConnectService forceConnectService)
        {
            _forceConnectService = forceConnectService;
        }

        public async Task ConnectToServer(string address)
        {
            await _forceConnectService.ForceConnect(address);
        }
    }
}
