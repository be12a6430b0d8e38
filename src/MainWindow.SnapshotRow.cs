/*
 * A record of one snapshot's string fields that derives display text: an archive label,
 * eight-character ids and a kind label.
 */
using System.Text.Json;
using System.Windows;

namespace HydroStudio;

public partial class MainWindow : Window
{
    internal sealed partial record SnapshotRow(string Id, string Parent, string Kind, string CreatedAt,
                                       string Author, string RefNo, string Reason, string Engine, string Pending)
    {
        public bool Archived { get; init; }
        /// <summary>
        /// Archived takes precedence; otherwise only submitted snapshots show the not-archived text
        /// and every other kind shows a dash.
        /// </summary>
        public string ArchivedLabel => Archived ? SnapshotText.Archived
                                                : Kind == "submitted" ? SnapshotText.NotArchived : "—";
        public string Short => Id.Length >= 8 ? Id.Substring(0, 8) : Id;
        /// <summary>
        /// Unlike Short, a parent id shorter than eight characters, such as an empty one, becomes a
        /// dash.
        /// </summary>
        public string ParentShort => Parent.Length >= 8 ? Parent.Substring(0, 8) : "—";
        /// <summary>
        /// Unrecognised kinds show their raw string.
        /// </summary>
        public string KindLabel => Kind switch
        {
            "start" => SnapshotText.KindStart,
            "working" => SnapshotText.KindWorking,
            "submitted" => SnapshotText.KindSubmitted,
            "abandoned" => SnapshotText.KindAbandoned,
            _ => Kind
        };
    }
}
