using System.Diagnostics;
using DraneLix.Windows;

namespace DraneLix.utils;

/// <summary>
/// Безопасное открытие внешних ссылок. Белый список доменов кодируется здесь (чистая политика),
/// UI-предупреждение для не-whitelist — <see cref="ExternalLinkWarningWindow"/>.
/// </summary>
public static class ExternalLink
{
    private static readonly string[] WhitelistedHostSuffixes =
    [
        "dzal.online",
        "discord.gg",
        "discord.com",
        "vk.com",
        "ok.ru",
        "odnoklassniki.ru",
        "wechat.com" ,
        "icq.com" ,
        "skype.com" ,
        "mirc.com" ,
        "steamcommunity.com",
        "steampowered.com" ,
        "microsoft.com"
    ];

    /// <summary>
    /// Проверяет, принадлежит ли ссылка доверенному домену. Не-http(s) схемы считаем безопасными (mailto:, ms-settings: и т.д.),
    /// кроме ссылок на файлы (file:, UNC) — они всегда требуют подтверждения.
    /// </summary>
    public static bool IsWhitelisted(Uri uri)
    {
        if (uri is null)
            return false;

        // Checked before the scheme test, so file: and UNC links never count as safe non-web
        // schemes.
        if (uri.IsFile || uri.IsUnc)
            return false;

        var scheme = uri.Scheme;
        if (!string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // Не веб-схемы (mailto:, ms-settings:) считаем безопасными.
            return true;
        }

        // A trailing dot ("vk.com.") names the same host; trimming it keeps the suffix match
        // working.
        var host = (uri.Host ?? string.Empty).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(host))
            return false;

        foreach (var suffix in WhitelistedHostSuffixes)
        {
            if (host.Equals(suffix, StringComparison.OrdinalIgnoreCase))
                return true;

            // The leading dot keeps look-alikes out: "cdn.discord.com" matches, "notdiscord.com"
            // does not.
            if (host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Человекочитаемый текст для подписи ссылки (бейдж в UI). Пустая строка для null/пустого URL.
    /// </summary>
    public static string GetDisplayText(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            ? GetDisplayText(uri)
            : url.Trim();
    }

    /// <summary>
    /// Produces labels only. Matching here is by substring and says nothing about trust;
    /// IsWhitelisted decides that.
    /// </summary>
    public static string GetDisplayText(Uri uri)
    {
        try
        {
            var host = (uri.Host ?? string.Empty).ToLowerInvariant();

            // URIs without a host show the full URI.
            if (host.Length == 0)
                return uri.AbsoluteUri;

            // The first matching rule wins, so order matters.
            if (host.EndsWith("discord.gg") || host.EndsWith("discord.com") || host.Contains("discord"))
                return "DISCORD";

            if (host.EndsWith("vk.com"))
                return "VK";

            if (host.EndsWith("ok.ru") || host.EndsWith("odnoklassniki.ru"))
                return "OK";

            if (host.Contains("wechat"))
                return "WECHAT";

            if (host.Contains("icq"))
                return "ICQ";

            if (host.Contains("skype"))
                return "SKYPE";

            if (host.Contains("mirc"))
                return "MIRC";

            if (host.EndsWith("steamcommunity.com") || host.EndsWith("steampowered.com"))
                return "STEAM";

            if (host.EndsWith("microsoft.com"))
                return "MICROSOFT";

            if (host.EndsWith("dzal.online"))
                return "DZAL.ONLINE";

            return uri.Host ?? string.Empty;
        }
        catch
        {
            return uri.AbsoluteUri;
        }
    }

    /// <summary>
    /// Пытается открыть URL во внешнем приложении.
    /// </summary>
    /// <param name="owner">
    /// Владелец модального диалога подтверждения.
    /// Параметр может быть null для неродительских контекстов (страницы/привязка).
    /// </param>
    /// <param name="confirmBeforeOpen">True — запрашивать подтверждение перед открытием ссылки. Если false, открывается без предупреждения.
    /// Ссылки на файлы (file:, UNC) открываются только после подтверждения.</param>
    /// <returns>true, если предупреждение было согласовано и попытка открытия была выполнена без исключения запуска приложения.</returns>
    public static bool TryOpen(string? url, System.Windows.Window? owner = null, bool confirmBeforeOpen = false)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Relative or malformed URLs are rejected before any dialog appears.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return false;

        return TryOpen(uri, owner, confirmBeforeOpen);
    }

    public static bool TryOpen(Uri? uri, System.Windows.Window? owner = null, bool confirmBeforeOpen = false)
    {
        try
        {
            if (uri is null)
                return false;

            var isWeb = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

            var isFile = uri.IsFile || uri.IsUnc;

            // File and UNC links always need confirmation, whatever confirmBeforeOpen says; other
            // schemes need it when confirmBeforeOpen is set.
            if (confirmBeforeOpen || isFile)
            {
                var warning = new ExternalLinkWarningWindow(uri.AbsoluteUri);
                if (owner != null)
                {
                    warning.Owner = owner;
                    warning.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                }
                else
                {
                    warning.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                }

                // Closing or cancelling the dialog counts as a refusal.
                if (warning.ShowDialog() != true)
                    return false;
            }

            // Steam web pages open in the Steam client when the setting asks for it.
            var target = uri.AbsoluteUri;
            var store = App.HostApp?.Services?.GetService(typeof(Services.stores.SettingsStore)) as Services.stores.SettingsStore;
            if (isWeb && GetDisplayText(uri) == "STEAM" && store?.Settings?.UseSteamClientInsteadWebBrowser == true)
                target = "steam://openurl/" + target;

            // UseShellExecute passes the URI to its default handler instead of running it as an
            // executable. Process.Start may return null; using tolerates that, and disposing only
            // releases the handle.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });

            // True means the launch did not throw, not that the target actually opened.
            return true;
        }
        catch
        {
            // Any failure, including one from the dialog, yields false.
            return false;
        }
    }
}
