using System.Globalization;

namespace DraneLix.utils;

/// <summary>
/// Синхронизирует с серверной логикой проверки погоды (<b>DZAL/1_Core/5_Weather/WorldObject.c</b>):
/// <list type="bullet">
/// <item>День: <c>hour >= 6 &amp;&amp; hour &lt; 21</c> — времена <b>06:00:00 … 20:59:59</b>.</item>
/// <item>Ночь: <c>hour &lt; 6 || hour &gt;= 21</c> — <b>21:00:00 … 05:59:59</b>.</item>
/// </list>
/// Строки вида <c>08:50:17.827</c> после <see cref="TimeSpan.TryParse(string,IFormatProvider,out TimeSpan)"/> дают
/// интервал с <b>только</b> часами, минутами и секундами (дробь секунды отбрасывается явно).
/// </summary>

public static class ServerTimeOfDay
{
    /// <summary>Начало дневного интервала (включительно): 06:00:00.</summary>
    public static readonly TimeSpan DayStart = new(6, 0, 0);

    /// <summary>Начало ночного интервала: 21:00:00 (включительно); далее до наступления дня в <see cref="DayStart"/>.</summary>
    public static readonly TimeSpan NightStart = new(21, 0, 0);

    /// <summary>Разбор времени суток из строки телеметрии (обычно <c>HH:mm:ss.fff</c>).</summary>
    public static bool TryParseServerTime(string? time, out TimeSpan timeOfDay)
    {
        timeOfDay = default;
        if (string.IsNullOrWhiteSpace(time))
            return false;

        // Для input вида "08:50:17.827" TimeSpan.TryParse вернёт ".827" как дробь секунды;
        // отбрасываем её явно через (parsed.Hours, parsed.Minutes, parsed.Seconds),
        // чтобы упростить сравнения ниже.
        if (TimeSpan.TryParse(time.Trim(), CultureInfo.InvariantCulture, out var parsed))
        {
            // Whole days are dropped too: "1.22:00:00" gives 22:00:00.
            timeOfDay = new TimeSpan(parsed.Hours, parsed.Minutes, parsed.Seconds);
            return true;
        }

        // Запасной вариант: разбор как DateTime, берётся его TimeOfDay.
        if (DateTime.TryParse(time.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dt))
        {
            // Unlike the branch above, this keeps fractional seconds. Example: "8:50 PM" gives
            // 20:50:00.
            timeOfDay = dt.TimeOfDay;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Проверяет что серверное время относится к дневному интервалу. Для тюнинга — <see cref="DayStart"/> и <see cref="NightStart"/>.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> — день, <see langword="false"/> — ночь, <see langword="null"/> — время не распознано (<c>null</c>, пустая строка и т.п.).
    /// </returns>
    public static bool? IsDay(string? time)
    {
        // Unparseable input gives null, not night.
        if (!TryParseServerTime(time, out var tod))
            return null;

        // With the defaults (6 < 21), day is [06:00, 21:00). If NightStart were earlier than
        // DayStart, the day interval would wrap past midnight.
        if (DayStart <= NightStart)
            return tod >= DayStart && tod < NightStart;

        return tod >= DayStart || tod < NightStart;
    }
}
