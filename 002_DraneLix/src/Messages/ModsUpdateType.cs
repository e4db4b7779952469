using DraneLix.DTO;

namespace DraneLix.Messages;

/// <summary>
/// Kinds of change to a mods list. Reset is the first member, so it is 0.
/// </summary>
public enum ModsUpdateType
{
    Reset,      // Полная перезагрузка (обнулить список)
    Add,        // Метод добавить
    Replace,    // Замена
    Remove,     // Удаление
    Refresh
}
