using GallaLix.Contracts;

namespace GallaLix.Client.Core;

/// <summary>
/// A deleted entry stays a row; Server, when set, holds the server copy beside local Values.
/// </summary>
public record LocalRow(
    Guid Id, Guid ProjectId, EntryValues Values, bool Deleted,
    long Version, string State, string? Error, TimeEntry? Server);

public record PendingChange(Guid ProjectId, Mutation Mutation, long Generation);
