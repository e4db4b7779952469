/*
 * Builds a DayZServer from one ServerApiItem. IP and query port come from "addr", and detailed
 * info may override them. Basic fields are copied with defaults for missing values. ApplyDetails
 * then fills the detail-only fields. Tags are parsed from the description afterwards, and the
 * result is stamped with the current UTC time and Source "API". One static TagParser is shared by
 * every Map call.
 */
using System;
using System.Linq;
using DraneLix.DTO;
using DraneLix.utils;
using DraneLix.Services.API;
using DraneLix.Services.Tags;

namespace DraneLix.Services
{
    public sealed class ServerApiItemMapper
    {
        private static readonly TagParser _tagParser = new TagParser();
        public static DayZServer Map(ServerApiItem item)
        {
            if (item is null)
                throw new ArgumentNullException(nameof(item));

            // 1) Парсим addr (IP:QueryPort)
            var (ip, queryPort) = ParseAddr(item.Addr);

            // 2) Если есть detailed, можно взять IP и query_port
            if (item.DetailedInfo is not null)
            {
                ip = item.DetailedInfo.Ip ?? ip;
                // A detailed IP replaces the addr IP whenever it is non-null, but a PortQuery of 0
                // is treated as absent and keeps the parsed port.
                if (item.DetailedInfo.PortQuery != 0)
                    queryPort = item.DetailedInfo.PortQuery;
            }

            // 3) создаём обязательные поля с пустыми значениями
            var server = new DayZServer
            {
                Ip = ip,
                QueryPort = queryPort,
                GamePort = item.GamePort,
                Ping = -1,


                SteamId = ulong.TryParse(item.SteamId, out var sid) ? sid : 0,
                Name = item.Name ?? string.Empty,
                AppId = item.AppId,

                GameDir = item.GameDir ?? "dayz",
                Product = item.Product ?? "dayz",

                Version = item.Version ?? string.Empty,
                Region = item.Region,

                Map = item.Map ?? string.Empty,
                GameType = item.GameType ?? string.Empty,

                Players = item.Players,
                MaxPlayers = item.MaxPlayers,
                Bots = item.Bots,

                IsSecure = item.Secure,
                BattleyeEnabled = item.Secure,
                IsDedicated = item.Dedicated,
                OS = item.OS,

                HasDetailedInfo = item.DetailedInfo is not null
            };

            // Must run before the tag parsing below, because Description is set only here.
            ApplyDetails(server, item);

            // Теги
            server.Tags = _tagParser.ParseTags(server.Description);

            server.LastSeen = DateTimeOffset.UtcNow;
            server.Source = "API";

            return server;
        }

        private static void ApplyDetails(DayZServer server, ServerApiItem item)
        {
            var d = item.DetailedInfo;
            if (d is null) return;

            server.PasswordRequired = d.Password;
            server.FirstPerson = d.FirstPerson ?? false;
            server.PlayerQueue = d.PlayersQueue;

            server.Time = d.Time ?? string.Empty;
            var isDay = DraneLix.utils.ServerTimeOfDay.IsDay(server.Time);
            // The acceleration value follows the server clock. true uses the day value and false
            // uses the night value. null uses the day value, or the night value when the day value
            // is null.
            server.TimeAcceleration = isDay switch
            {
                true => d.DayAcceleration,
                false => d.NightAcceleration,
                null => d.DayAcceleration ?? d.NightAcceleration
            };

            server.Official = d.Official;
            server.Description = DayZServer.NormalizeDescription(d.Description);

            // Without a mod list in the details, Mods keeps whatever the new DayZServer started
            // with.
            if (d.Mods is not null)
            {
                server.Mods = d.Mods.Select(m => new ModInfo
                {
                    WorkshopId = m.Id,
                    Name = m.Title ?? string.Empty
                }).ToList();
            }
        }
        private static (string ip, ushort queryPort) ParseAddr(string? addr)
        {
            if (string.IsNullOrWhiteSpace(addr))
                return (string.Empty, 0);

            var parts = addr.Split(':', 2);
            var ip = parts.Length > 0 ? parts[0] : string.Empty;

            ushort p = 0;
            if (parts.Length > 1 && ushort.TryParse(parts[1], out var port))
                p = port;

            return (ip, p);
        }
    }
}
