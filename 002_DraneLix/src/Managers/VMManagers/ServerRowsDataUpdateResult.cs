namespace DraneLix.Managers.VMManagers;

/// <summary>
/// Represents the result of a server row data synchronization operation.
/// </summary>
/// <param name="Updates">List of server rows that were successfully updated.</param>
/// <param name="UpdatedCount">Number of rows updated with new data.</param>
/// <param name="NotFoundCount">Number of rows in the response that could not be matched to existing rows.</param>
public sealed record ServerRowsDataUpdateResult(
    IReadOnlyList<ServerRowDataUpdate> Updates,
    int UpdatedCount,
    int NotFoundCount);
