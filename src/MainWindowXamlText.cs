using System;

namespace HydroStudio;

/// <summary>
/// English and Japanese for the fixed Chinese texts written in MainWindow.xaml that the exact
/// table in UiI18n does not already hold; UiI18n.LocalizeVisualTree swaps them on a language
/// switch.
/// </summary>
internal static class MainWindowXamlText
{
    /// <summary>
    /// Each call gives the Chinese text exactly as written in MainWindow.xaml, then its English
    /// form, then its Japanese form. The first argument must match the XAML string character for
    /// character, including icons, spaces, ellipsis and ▾.
    /// </summary>
    internal static void AddExactEntries(Action<string, string, string> put)
    {
        put("FS 等值圖", "FS contours", "FS 等値図");
        put("→ 斷面／邊坡地表", "→ Section / slope ground", "→ 断面・斜面地表");
        put("⇄ 流域量測帶回", "⇄ Bring back watershed", "⇄ 流域計測を反映");
        put("▶ 試算", "▶ Run", "▶ 試算");
        put("▶ 驗算", "▶ Check", "▶ 検算");
        put("◫ 並排檢視", "◫ Split", "◫ 2画面並立");
        put("◫ 並排／拆窗 ▾", "◫ Split / Float ▾", "◫ 並立／ウインドウ ▾");
        put("⚙ 外觀與偏好 ▾", "⚙ Appearance ▾", "⚙ 外観と設定 ▾");
        put("✏ 編輯剖面", "✏ Edit section", "✏ 断面編集");
        put("❐ 拆出視窗", "❐ Float", "❐ 別窓分離");
        put("⟲ 重設視圖", "⟲ Reset view", "⟲ 表示リセット");
        put("僅摘要", "Summary only", "要約のみ");
        put("全部還原", "Reset all", "すべて元に戻す");
        put("只看已設", "Set only", "設定済のみ");
        put("只看變更", "Changed only", "変更のみ");
        put("同步 [report]", "Sync [report]", "[report] に同期");
        put("基準案例驗證報告…", "Benchmark verification report...", "ベンチマーク検証報告...");
        put("存為方案…", "Save as scenario...", "ケースとして保存...");
        put("寫回檔案", "Write back", "ファイルに書き戻す");
        put("工程計算書與 PDF 列印", "Calculation report and PDF printing", "計算書と PDF 印刷");
        put("左右互換", "Swap panes", "左右入れ替え");
        // Here the Japanese equals the Chinese. The entry still supplies the English text and
        // fills the Japanese column.
        put("成果", "Results", "成果");
        put("拆出視窗", "Float window", "別窓に分離");
        put("拓樸診斷", "Topology check", "トポロジー診断");
        put("指令面板…", "Command palette...", "コマンドパレット...");
        put("授權管理…", "License...", "ライセンス管理...");
        put("授權與更新", "License & Updates", "ライセンスと更新");
        put("搜尋工程工具…", "Search tools...", "ツールを検索...");
        put("核心", "Core", "コア");
        put("現勘照片定位表…", "Site photo table...", "現地写真位置表...");
        put("白紙", "White paper", "白紙");
        put("章節勾選樹", "Chapters", "章の選択");
        put("簡報模式", "Presentation mode", "プレゼンモード");
        put("自訂工程資料庫…", "Custom library...", "カスタムライブラリ...");
        put("試用：匯出含浮水印", "Trial: exports carry a watermark", "試用版：出力に透かし入り");
        put("說明…", "Help...", "ヘルプ...");
        put("調參教練（個人法則庫）…", "Tuning coach (personal rule pack)...", "調整コーチ（個人ルールパック）...");
        put("進階", "Advanced", "詳細");
        put("關閉並排", "Close split", "並立を閉じる");
        put("附技師簽證欄", "Engineer sign-off block", "技術士署名欄を付ける");
        // The language button names the language now in use, so each column holds its own
        // language's name rather than a translation of "繁中".
        put("🌐 繁中 ▾", "🌐 EN ▾", "🌐 日本語 ▾");
        put("🌙 深色", "🌙 Dark", "🌙 ダーク");
        put("💾 儲存 ▾", "💾 Save ▾", "💾 保存 ▾");
        put("📂 開啟與範例 ▾", "📂 Open & Examples ▾", "📂 開く／サンプル ▾");
        put("📤 輸出簽證報告", "📤 Export sign-off report", "📤 署名報告を出力");
        put("🔍 屬性", "🔍 Properties", "🔍 プロパティ");
        put("🖨 列印…", "🖨 Print...", "🖨 印刷...");
    }
}
