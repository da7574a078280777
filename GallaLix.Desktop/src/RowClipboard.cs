using System.Globalization;
using System.Text;
using System.Windows;
using GallaLix.Contracts;

namespace GallaLix.Desktop;

/// <summary>
/// One row on the system clipboard as spreadsheet text: the six fields tab-separated in column
/// order, a field holding a tab, a quote or a line break quoted with its quotes doubled.
/// </summary>
internal sealed class RowClipboard : IRowClipboard
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public void Write(EntryValues values) => Clipboard.SetDataObject(Encode(values), true);

    public EntryValues Read() => Decode(Clipboard.GetDataObject());

    public static IDataObject Encode(EntryValues values) => new DataObject(DataFormats.UnicodeText, string.Join('\t',
        new[] { values.Date.ToString("yyyy-MM-dd", Invariant), values.Worker, values.Activity, values.Hours.ToString(Invariant), values.Rate.ToString(Invariant), values.Note }
            .Select(f => f.IndexOfAny(['\t', '"', '\r', '\n']) < 0 ? f : '"' + f.Replace("\"", "\"\"") + '"')));

    public static EntryValues Decode(IDataObject? data)
    {
        // A spreadsheet ends a copied row with a line break, which belongs to no field.
        var text = (data?.GetData(DataFormats.UnicodeText) as string)?.TrimEnd('\r', '\n') ?? "";
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (quoted && text[i] == '"') { if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]); else quoted = false; }
            else if (quoted || text[i] != '"' && text[i] != '\t') field.Append(text[i]);
            else if (text[i] == '"' && field.Length == 0) quoted = true;
            else if (text[i] == '\t') { fields.Add(field.ToString()); field.Clear(); }
            else throw new FormatException("Odložišče ne vsebuje vrstice evidence.");
        }
        fields.Add(field.ToString());
        return !quoted && fields.Count == 6 && DateOnly.TryParseExact(fields[0], "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var date)
            && decimal.TryParse(fields[3], NumberStyles.Number, Invariant, out var hours) && decimal.TryParse(fields[4], NumberStyles.Number, Invariant, out var rate)
            ? new(date, fields[1], fields[2], hours, rate, fields[5])
            : throw new FormatException("Odložišče ne vsebuje vrstice evidence.");
    }
}
