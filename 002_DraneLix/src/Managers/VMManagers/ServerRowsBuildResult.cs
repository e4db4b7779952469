using DraneLix.DTO;

namespace DraneLix.Managers.VMManagers;

/// <summary>
///     Результат построения строк серверов.
/// </summary>
/// <param name="AllRows">
///     Все построенные строки серверов.
/// </param>
/// <param name="FilteredRows">
///     Строки серверов после применения фильтров.
/// </param>
public sealed record ServerRowsBuildResult(IReadOnlyList<ServerRow> AllRows, IReadOnlyList<ServerRow> FilteredRows);
