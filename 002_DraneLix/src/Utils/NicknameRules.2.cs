namespace DraneLix.utils;

/// <summary>
/// Чистые правила никнейма: Tag в steam-xml-profile и имя пользователя при запуске игры (-name=).
/// Из букв допускается только латиница A–Z / a–z; пустое значение невалидно.
/// </summary>
public static class NicknameRules
{
    public const string DefaultNickname = "OBNOVELPlayer";

    /// <summary>
    /// Нормализация сырого ввода (null → пустая строка, без trim).
    /// </summary>
    public static string Normalize(string? nickname)
        => nickname ?? string.Empty;

    /// <summary>
    /// True, если ник пригоден для XML и командной строки: непустой, все буквы в нём — латинские.
    /// </summary>
    public static bool IsValid(string? nickname)
    {
        var n = Normalize(nickname);
        if (string.IsNullOrWhiteSpace(n))
            return false;

        foreach (var ch in n)
        {
            if (!char.IsLetter(ch))
                continue;
            // Only letters are checked, so digits, spaces and punctuation pass. Example: "Ivan_99"
            // is valid, "Иван" is not, and "   " is already rejected above.
            if (ch is not (>= 'A' and <= 'Z' or >= 'a' and <= 'z'))
                return false;
        }

        return true;
    }
}
