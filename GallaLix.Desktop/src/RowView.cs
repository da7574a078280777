/*
 * Wraps one local store row for the grid. Each editable property builds a copy of the row's values
 * with one field changed and passes it to the save callback. The row itself is replaced only by
 * Update, which reads the shown properties by reflection before and after and raises
 * PropertyChanged for each one that differs.
 */
using System.ComponentModel;
using GallaLix.Client.Core;
using GallaLix.Contracts;

namespace GallaLix.Desktop;

/// <summary>
/// One visible row of the grid. A value set from the grid is saved through the window; Update takes
/// the store's row and raises PropertyChanged only for what changed.
/// </summary>
public sealed class RowView(LocalRow row, Action<RowView, EntryValues> save) : INotifyPropertyChanged
{
    /// <summary>
    /// IsLastRow is left out because it is not read from the row; its own setter raises its change.
    /// </summary>
    private static readonly string[] Shown = [nameof(Date), nameof(Worker), nameof(Activity), nameof(Hours), nameof(Rate), nameof(Note), nameof(State), nameof(Error), nameof(Version)];
    private LocalRow row = row;
    private bool isLastRow;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id => row.Id;
    public DateOnly Date { get => row.Values.Date; set => Edit(row.Values with { Date = value }); }
    public string Worker { get => row.Values.Worker; set => Edit(row.Values with { Worker = value }); }
    public string Activity { get => row.Values.Activity; set => Edit(row.Values with { Activity = value }); }
    public decimal Hours { get => row.Values.Hours; set => Edit(row.Values with { Hours = value }); }
    public decimal Rate { get => row.Values.Rate; set => Edit(row.Values with { Rate = value }); }
    public string Note { get => row.Values.Note; set => Edit(row.Values with { Note = value }); }
    public string State => row.State;
    public string? Error => row.Error;
    public long Version => row.Version;
    public bool IsLastRow { get => isLastRow; set { if (isLastRow != value) { isLastRow = value; Changed(nameof(IsLastRow)); } } }

    public EntryValues Values() => row.Values;

    /// <summary>
    /// Setting a property never changes row. The grid sees the new value only after the window
    /// saves and calls Update with the store's row. Records compare by value, so setting a field to
    /// the value it already holds saves nothing.
    /// </summary>
    private void Edit(EntryValues values) { if (values != row.Values) save(this, values); }

    internal void Update(LocalRow changed)
    {
        // Snapshot taken before the swap, so each name can be compared with its value after it.
        var before = Shown.Select(Read).ToArray();
        row = changed;
        for (var i = 0; i < Shown.Length; i++) if (!Equals(before[i], Read(Shown[i]))) Changed(Shown[i]);
    }

    private object? Read(string name) => typeof(RowView).GetProperty(name)!.GetValue(this);

    private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
}
