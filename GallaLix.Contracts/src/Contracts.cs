namespace GallaLix.Contracts;

public record EntryValues(DateOnly Date, string Worker, string Activity, decimal Hours, decimal Rate, string Note)
{
    /// <summary>Null when the values are valid, else the message shown to the user.</summary>
    public string? Validate() => Hours is < 0 or > 24 ? "Število ur mora biti med 0 in 24."
        : Rate < 0 ? "Urna postavka ne sme biti negativna." : null;
}

/// <summary>The server's copy of one entry; a deleted entry keeps its row and version.</summary>
public record TimeEntry(Guid Id, Guid ProjectId, EntryValues Values, long Version, bool Deleted,
    DateTimeOffset UpdatedAt, string UpdatedBy);

public record ProjectInfo(Guid Id, string Name, string Code);

public record Snapshot(long Cursor, List<TimeEntry> Entries);

public record Change(long Sequence, TimeEntry Entry);

public record ChangePage(List<Change> Changes, long Cursor, bool HasMore);

/// <summary>Id names this one mutation, so a resend after a lost answer is recognised.</summary>
public record Mutation(Guid Id, Guid EntryId, long BaseVersion, EntryValues Values, bool Deleted);

/// <summary>The body of a 409 answer; Current is the server's row as it stands.</summary>
public record Conflict(string Message, TimeEntry? Current);

/// <summary>The body of a 400 answer.</summary>
public record Problem(string Message);

/// <summary>Role is "Admin" or "Viewer"; a Viewer only reads.</summary>
public record UserInfo(Guid Id, string UserName, string DisplayName, string Role);

public record LoginRequest(string UserName, string Password);

public record LoginResponse(string Token, DateTimeOffset ExpiresAt, UserInfo User);

/// <summary>One person in a project and the entry they focus.</summary>
public record Presence(string ConnectionId, string DisplayName, Guid? EntryId);
