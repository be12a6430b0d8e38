using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace HydroStudio;

public sealed class ReportChapterTreeItem : TreeViewItem, INotifyPropertyChanged
{
    internal Action<ReportChapterTreeItem, bool>? CheckedChanged { get; set; }
    private bool _isChapterChecked = true;
    public bool IsChapterChecked
    {
        get => _isChapterChecked;
        // The early return stops re-entrant loops when the callback sets the check state of
        // parents or children.
        set
        {
            if (_isChapterChecked == value) return;
            _isChapterChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChapterChecked)));
            // The callback fires after the property notification, so bindings already show the new
            // state.
            CheckedChanged?.Invoke(this, value);
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public string SectionId { get; init; } = "";
    /// <summary>
    /// Defaults to 2; only the stored value is shown here, with no limit on its range.
    /// </summary>
    public int HeadingLevel { get; init; } = 2;
    public string CleanKeyword { get; init; } = "";
}
