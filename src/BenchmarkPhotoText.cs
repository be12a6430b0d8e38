/*
 * Supplies the localized prompts, captions, result messages and file-dialog filter for the
 * verification-benchmark run and the site-photo import. Every member goes through P, so the class
 * keeps no state and its members can be used in any order. Members that take parameters insert the
 * folder, error text or counts into all three language variants before one is picked.
 */
namespace HydroStudio;

/// <summary>Display strings for the verification-benchmark and site-photo dialogs (English / Japanese).</summary>
internal static class BenchmarkPhotoText
{
    /// <summary>
    /// All three arguments are built before UiI18n.Pick runs, so interpolated members format every
    /// language on each call; every call below keeps the order zh, en, ja.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// The folder is placed between blank lines in each variant; a null dir concatenates as empty
    /// text.
    /// </summary>
    public static string BenchmarkPrompt(string dir)
        => P("將以文獻例題、他軟體驗證例與解析解重算本程式，並於下列資料夾輸出驗證報告（Markdown、Excel、JSON、Word；報告末附執行環境與程式指紋）：\n\n"
                 + dir + "\n\n約需數十秒。",
             "The program will be recalculated against literature examples, verification cases from other software and analytical solutions, and a verification report (Markdown, Excel, JSON, Word; with the runtime environment and program fingerprints appended) will be written to the following folder:\n\n"
                 + dir + "\n\nThis takes several tens of seconds.",
             "文献の例題、他ソフトの検証例、解析解で本プログラムを再計算し、次のフォルダーに検証報告書（Markdown、Excel、JSON、Word。末尾に実行環境とプログラムの指紋を付記）を出力します：\n\n"
                 + dir + "\n\n数十秒かかります。");
    public static string BenchmarkCaption => P("軟體品質驗證報告", "Software Verification Report", "ソフトウェア品質検証報告書");
    public static string BenchmarkRunning => P("正在執行驗證基準…", "Running verification benchmarks…", "検証ベンチマークを実行中…");
    public static string BenchmarkFailed(string error) => P("驗證報告產生失敗：" + error, "Failed to generate the verification report: " + error, "検証報告書の作成に失敗しました：" + error);
    /// <summary>
    /// Counts are printed as received and nothing checks that passed, failed and errors add up to
    /// total; English covers plurals with "(s)".
    /// </summary>
    public static string BenchmarkDone(int total, int passed, int failed, int errors, string dir)
        => P($"驗證基準 {total} 案：通過 {passed}、未通過 {failed}、執行錯誤 {errors}；已輸出至 {dir}",
             $"Verification benchmarks: {total} case(s), {passed} passed, {failed} failed, {errors} run error(s); written to {dir}",
             $"検証ベンチマーク {total} 件：合格 {passed}、不合格 {failed}、実行エラー {errors}。出力先：{dir}");

    /// <summary>
    /// Each variant uses the file-dialog filter form "description|patterns"; only the description
    /// is translated, and the pattern half is identical in all three.
    /// </summary>
    public static string PhotoFilter => P("JPEG 照片 (*.jpg;*.jpeg)|*.jpg;*.jpeg", "JPEG photos (*.jpg;*.jpeg)|*.jpg;*.jpeg", "JPEG 写真 (*.jpg;*.jpeg)|*.jpg;*.jpeg");
    public static string PhotoDialogTitle => P("選取現勘照片（JPEG；HEIC 請先轉存）", "Select Site Photos (JPEG; convert HEIC first)", "現地写真を選択（JPEG。HEIC は先に変換してください）");
    public static string PhotoReadFailed(string error) => P("照片讀取失敗：" + error, "Failed to read photos: " + error, "写真の読み込みに失敗しました：" + error);
    public static string PhotoDone(int total, int located, int skipped)
        => P($"照片 {total} 張：有定位 {located} 張、未能讀取 {skipped} 個",
             $"{total} photo(s): {located} with location, {skipped} could not be read",
             $"写真 {total} 枚：位置情報あり {located} 枚、読み込めなかったもの {skipped} 件");
    public static string PhotoWindowTitle => P("現勘照片定位表", "Site Photo Location Table", "現地写真位置表");
}
