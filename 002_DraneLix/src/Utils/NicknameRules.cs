namespace DraneLix.Utils;

/// <summary>
/// Правила для ника игрока; <see cref="DefaultNickname"/> — ник по умолчанию.
/// Обрезка пробелов по краям не выполняется.
/// </summary>
public static class NicknameRules
{
    public const string DefaultNickname = "OBNOVELPlayer";

    /// <summary>
    /// Нормализует введённый ник: null → пустая строка;
    /// иначе возвращает исходное значение без Trim.
    /// </summary>
    public static string Normalize(string? nickname)
    {
        // Surrounding spaces are kept, so "  Bob " stays as it is and passes IsValid.
        return nickname ?? string.Empty;
    }

    /// <summary>
    /// Проверяет ник: из букв допускаются только латинские A-Z и a-z.
    /// Пустая, null или состоящая только из пробелов строка — нет.
    /// </summary>
    public static bool IsValid(string? nickname)
    {
        string normalized = Normalize(nickname);
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        foreach (char c in normalized)
        {
            // Only letters are limited to A-Z and a-z; digits, punctuation and inner spaces pass.
            // "a b_1" is valid, "Jörg" is not.
            if (char.IsLetter(c))
            {
                bool isLatin = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
                if (!isLatin)
                    return false;
            }
        }
        return true;
    }
}
