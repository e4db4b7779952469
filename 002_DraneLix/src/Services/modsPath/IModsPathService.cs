/*
 * Returns mod folder paths, either for one given server's mods or with no server given.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DraneLix.DTO;

namespace DraneLix.Services.modsPath;

public interface IModsPathService
{
    Task<List<string>> GetModsPaths(DayZServer server);
    Task<List<string>> GetModsPaths();
}
