using GallaLix.Contracts;

namespace GallaLix.Desktop;

/// <summary>Transfers one spreadsheet row; cell text shortcuts never use this.</summary>
internal interface IRowClipboard
{
    void Write(EntryValues values);
    /// <summary>
    /// Returns values only; callers create the new row identity.
    /// </summary>
    EntryValues Read();
}
