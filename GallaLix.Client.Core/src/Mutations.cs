/*
 * Immutable records: an entry row with optional TimeEntry, and a project-scoped Mutation carrying
 * a generation.
 */
using GallaLix.Contracts;

namespace GallaLix.Client.Core;

public record EntryState(EntryValues Values, bool Deleted);

public record EntryEdit(Guid ProjectId, Guid Id, EntryState Before, EntryState After);
