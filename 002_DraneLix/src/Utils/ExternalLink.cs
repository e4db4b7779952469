/*
 * Handles outside web links in three ways. It checks whether an http or https host belongs to a
 * fixed list of domains, turns a URL into a short label for known services, and opens a link in
 * the default handler after an optional confirmation dialog. String overloads trim the text and
 * parse it as an absolute URI before delegating to the Uri versions. Failure is reported as false
 * or as a fallback string instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Windows;
using DraneLix.Windows;

namespace DraneLix.Utils;

public static class ExternalLink
{
    /// <summary>
    /// Each entry matches either the host itself or any subdomain of it.
    /// </summary>
    private static readonly string[] WhitelistedHostSuffixes =
    {
        "launcher.example",
        "discord.gg",
        "discord.com",
        "vk.com",
        "ok.ru",
        "odnoklassniki.ru",
        "wechat.com",
        "icq.com",
        "skype.com",
        "mirc.com",
        "steamcommunity.com",
        "steampowered.com",
        "microsoft.com"
    };

    public static bool IsWhitelisted(Uri uri)
    {
        if (uri == null) return false;
        // Other schemes, such as file or mailto, are never whitelisted.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The trailing dot is trimmed so that a fully qualified "vk.com." matches just like
        // "vk.com".
        var host = (uri.Host ?? string.Empty).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        foreach (var suffix in WhitelistedHostSuffixes)
        {
            if (host.Equals(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The leading dot keeps unrelated hosts out: "m.vk.com" passes, but "notvk.com" does
            // not.
            if (host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Возвращает текст для отображения ссылки вместо URL.
    /// Для известных соцсетей и мессенджеров возвращает название.
    /// </summary>
    public static string GetDisplayText(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        // Text that isn't an absolute URI is shown as typed, minus surrounding spaces.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return url.Trim();
        }

        return GetDisplayText(uri);
    }

    /// <summary>
    /// Возвращает текст для отображения URI вместо полного URL.
    /// Для известных соцсетей и мессенджеров возвращает название.
    /// </summary>
    public static string GetDisplayText(Uri uri)
    {
        try
        {
            // Lowercased once so the checks below ignore case. They run in order and the first
            // match wins, and Contains matches anywhere in the host, so "cdn.discordapp.com" gives
            // "DISCORD".
            var host = (uri.Host ?? string.Empty).ToLowerInvariant();
            if (host.Length == 0)
            {
                return uri.AbsoluteUri;
            }

            // Discord
            if (host.EndsWith("discord.gg") || host.EndsWith("discord.com") || host.Contains("discord"))
            {
                return "DISCORD";
            }

            // VK (ВКонтакте)
            if (host.EndsWith("vk.com"))
            {
                return "VK";
            }

            // OK (Одноклассники)
            if (host.EndsWith("ok.ru") || host.EndsWith("odnoklassniki.ru"))
            {
                return "OK";
            }

            // WeChat
            if (host.Contains("wechat"))
            {
                return "WECHAT";
            }

            // ICQ
            if (host.Contains("icq"))
            {
                return "ICQ";
            }

            // Skype
            if (host.Contains("skype"))
            {
                return "SKYPE";
            }

            // mIRC
            if (host.Contains("mirc"))
            {
                return "MIRC";
            }

            // Steam
            if (host.EndsWith("steamcommunity.com") || host.EndsWith("steampowered.com"))
            {
                return "STEAM";
            }

            // Microsoft
            if (host.EndsWith("microsoft.com"))
            {
                return "MICROSOFT";
            }

            // Сайт лаунчера
            if (host.EndsWith("launcher.example"))
            {
                return "LAUNCHER.EXAMPLE";
            }

            // Для остальных ссылок возвращаем хост (без AbsoluteUri, чтобы путь не отображался)
            return uri.Host;
        }
        catch
        {
            // При любой ошибке возвращаем полный URL
            return uri.AbsoluteUri;
        }
    }

    public static bool TryOpen(string url, Window? owner = null, bool confirmBeforeOpen = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Relative or malformed text fails here before any dialog appears.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        return TryOpen(uri, owner, confirmBeforeOpen);
    }

    public static bool TryOpen(Uri uri, Window? owner = null, bool confirmBeforeOpen = false)
    {
        try
        {
            if (uri == null) return false;
            var isHttpLike =
                string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

            // Only web links reach the dialog or the shell.
            if (!isHttpLike)
            {
                return false;
            }

            if (confirmBeforeOpen)
            {
                var warningWindow = new ExternalLinkWarningWindow(uri.AbsoluteUri);
                if (owner != null)
                {
                    warningWindow.Owner = owner;
                    warningWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    warningWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // ShowDialog returns bool?; closing without confirming gives false or null, and
                // both cancel.
                if (warningWindow.ShowDialog() != true)
                {
                    return false;
                }
            }

            // UseShellExecute lets the operating system open the URL in the default browser; on
            // .NET Core it defaults to false, and the URL would not open.
            var psi = new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            };
            Process.Start(psi);
            return true;
        }
        catch
        {
            // Any exception, whether from the dialog or from Process.Start, is reported as false.
            return false;
        }
    }

}
