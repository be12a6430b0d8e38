namespace HydroStudio;

/// <summary>Display strings for showing an archived result and reprinting an archived node (Chinese / English / Japanese).</summary>
internal static class ArchiveCapsuleText
{
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>produced and licensee come from the archive capsule and may be missing; they are then left out.</summary>
    public static string ArchiveLoaded(string node8, string? produced, string? licensee)
    {
        string when = string.IsNullOrEmpty(produced) ? "" : produced;
        string who = string.IsNullOrEmpty(licensee) ? "" : licensee;
        return P($"✓ 輸入與正版封存節點 {node8} 相同，已直接顯示封存結果（產出 {when}；授權 {who}）",
                 $"✓ Inputs match licensed archive node {node8}; showing the archived results (produced {when}; licensee {who})",
                 $"✓ 入力が正規アーカイブノード {node8} と同じため、アーカイブ済みの結果を表示しました（作成 {when}；ライセンス {who}）");
    }

    public static string NeedProjectFile => P("原貌重印需先將專案儲存為檔案", "Save the project to a file before reprinting an archive", "原本どおり再印刷するには、先にプロジェクトをファイルに保存してください");
    public static string UnknownError => P("未知錯誤", "Unknown error", "不明なエラー");
    public static string Reprinted(int files, string outDir) => P($"✓ 已原貌重印 {files} 個檔案至 {outDir}", $"✓ Reprinted {files} file(s) as archived to {outDir}", $"✓ {files} 個のファイルを原本どおり {outDir} に再印刷しました");
    public static string ReprintFolderTitle => SnapshotText.ReprintFolderTitle;
    public static string ReprintFailed(string error) => P("✗ 原貌重印失敗：" + error, "✗ Reprint failed: " + error, "✗ 再印刷に失敗しました：" + error);
}
