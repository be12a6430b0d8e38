/*
 * Holds all the text the new-project dialog shows, from field labels and tips to dropdown entries
 * and validation or failure messages. Each member routes its Traditional Chinese, English and
 * Japanese variants through P to UiI18n.Pick. Because every member is expression-bodied, each read
 * calls Pick again rather than reusing an earlier result. Formatting methods only place the
 * strings and numbers they are given into fixed text. YearsCount and YearsUnknown yield strings
 * that fit the years slot of PStationLabel, which rounds P to whole millimetres.
 */
namespace HydroStudio
{
    /// <summary>
    /// 「新專案」對話框之字樣、測站註記與驗證／處理訊息。
    /// </summary>
    internal static class NewProjectText
    {
        /// <summary>
        /// The variants are always passed in the order Chinese, English, Japanese. Every argument
        /// is built before Pick runs, so concatenations and interpolations are computed for all
        /// three languages even though only one is returned.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        public static string WindowTitle => P("新專案", "New project", "新規プロジェクト");

        public static string Intro
            => P("以範例為範本建立新專案（範例本身不會變更）",
                 "Create a new project from an example template (the example itself is not changed)",
                 "サンプルをテンプレートにして新しいプロジェクトを作成します（サンプル自体は変更されません）");

        public static string TypeLabel => P("類型", "Type", "種類");

        public static string TypeOutflow => P("出流管制計畫（水利技師）", "Runoff control plan (hydraulic engineer)", "流出抑制計画（水利技師）");

        public static string TypeSwc => P("水土保持計畫（水保技師）", "SWC plan (SWC engineer)", "水土保持計画（水土保持技師）");

        public static string TypeFlood => P("二維淹水（含出流管制）", "2D flooding (with runoff control)", "2 次元浸水（流出抑制を含む）");

        public static string PerspectiveLabel
            => P("標案情境視角（開案後自動聚焦相關模組，空白無關模組智慧收合，隨時可於頂部視角膠囊切換）",
                 "Project perspective (after the project opens, related modules are brought into focus and unrelated empty ones are collapsed; switch at any time with the perspective pill at the top)",
                 "案件ビュー（作成後は関連モジュールに自動で絞り込み、関係のない空のモジュールは折りたたみます。上部のビュー切替でいつでも変更できます）");

        public static string NameLabel => P("專案名稱（必填）", "Project name (required)", "プロジェクト名（必須）");

        public static string LocationLabel => P("位置", "Location", "所在地");

        public static string EngineerLabel => P("承辦技師", "Engineer in charge", "担当技師");

        public static string AreaLabel => P("土地開發利用面積 (ha)", "Development area (ha)", "開発面積 (ha)");

        /// <summary>
        /// Checkbox wording: when it is left unticked, the example's demo Horner coefficients stay
        /// as they are.
        /// </summary>
        public static string UseHornerStation
            => P("Horner 係數取內建水利署 100.12 版測站（否則沿用範例之示範係數）",
                 "Take Horner coefficients from a built-in Water Resources Agency (WRA) December 2011 edition station (otherwise the example's demo coefficients are kept)",
                 "Horner 係数に内蔵の水利署 100.12 版観測所を使用します（使用しない場合はサンプルのデモ係数のまま）");

        public static string StationSearchTip => P("輸入站名或站號搜尋", "Type a station name or number to search", "観測所名または番号を入力して検索");

        /// <summary>
        /// DistributionTip and SelectDistribution both stress that no distribution is preselected,
        /// so the dialog tip and the later validation message agree.
        /// </summary>
        public static string DistributionTip
            => P("機率分布應依適合度檢定選定（無預設）",
                 "Choose the probability distribution by a goodness-of-fit test (there is no default)",
                 "確率分布は適合度検定で選定してください（既定値なし）");

        public static string AnnualRainLabel => P("年平均降雨量 P (mm)", "Mean annual rainfall P (mm)", "年平均降水量 P (mm)");

        public static string UsePStation
            => P("改取內建測站之年平均降雨量（氣象署常年值、水利署水文年報、水保手冊附錄一）",
                 "Use the mean annual rainfall of a built-in station (CWA climate normals, WRA hydrological yearbook, SWC handbook appendix 1)",
                 "内蔵観測所の年平均降水量を使用します（気象署の平年値、水利署の水文年報、水土保持手冊の付録一）");

        /// <summary>
        /// This tip pairs with PStationLabel, which puts a not-qualified marker in front of entries
        /// whose qualified flag is false.
        /// </summary>
        public static string PStationTip
            => P("第 16 條：就近、15 年以上雨量資料；合格站排在前面",
                 "Art. 16: use the nearest station with at least 15 years of rainfall records; qualifying stations are listed first",
                 "第 16 条：最寄りで 15 年以上の雨量記録がある観測所を使用します。適合する観測所が先に表示されます");

        /// <summary>
        /// The folder named here receives the new project file and the copied terrain and Shapefile
        /// data, and it is the folder DuplicateFile refers to when a same-named project file
        /// already exists.
        /// </summary>
        public static string FolderLabel
            => P("存放資料夾（新專案檔與複製之地形、Shapefile 置於此）",
                 "Folder (the new project file and the copied terrain and Shapefile data go here)",
                 "保存先フォルダー（新しいプロジェクトファイルとコピーした地形・Shapefile をここに置きます）");

        public static string BrowseButton => P("選擇…", "Browse…", "参照…");

        public static string FolderDialogTitle => P("新專案存放資料夾", "Folder for the new project", "新規プロジェクトの保存先フォルダー");

        public static string CreateButton => P("建立", "Create", "作成");

        public static string CancelButton => P("取消", "Cancel", "キャンセル");

        /// <summary>Horner 測站下拉清單項目。</summary>
        public static string HornerStationLabel(string id, string name, string agency, string county)
            => county.Length > 0
                ? P($"{id} {name}（{agency}、{county}）", $"{id} {name} ({agency}, {county})", $"{id} {name}（{agency}、{county}）")
                : P($"{id} {name}（{agency}）", $"{id} {name} ({agency})", $"{id} {name}（{agency}）");

        /// <summary>Horner 來源說明列。</summary>
        public static string HornerSource(string edition, string caveat)
            => P("來源：" + edition + "。" + caveat, "Source: " + edition + ". " + caveat, "出典：" + edition + "。" + caveat);

        /// <summary>紀錄年數。</summary>
        public static string YearsCount(int years) => P($"{years} 年", $"{years} years", $"{years} 年");

        /// <summary>未載年數時的代用字樣。</summary>
        public static string YearsUnknown => P("年數未載", "years not stated", "年数不明");

        /// <summary>P 測站下拉清單項目。</summary>
        public static string PStationLabel(bool qualified, string name, string id, double p, string source, string years)
            => qualified
                ? P($"{name} {id}\u3000P = {p:0} mm（{source}，{years}）", $"{name} {id}\u3000P = {p:0} mm ({source}, {years})", $"{name} {id}\u3000P = {p:0} mm（{source}、{years}）")
                : P($"（不合格）{name} {id}\u3000P = {p:0} mm（{source}，{years}）", $"(Not qualified) {name} {id}\u3000P = {p:0} mm ({source}, {years})", $"（不適合）{name} {id}\u3000P = {p:0} mm（{source}、{years}）");

        /// <summary>
        /// The messages from here on only word a failed check. None of them tests a value, so the
        /// limits they state, such as a positive area or rainfall, depend on the calling check.
        /// </summary>
        public static string NameRequired => P("請填寫專案名稱", "Enter a project name.", "プロジェクト名を入力してください。");

        /// <summary>
        /// This is worded as an installation problem, since the examples folder is the template
        /// source that Intro describes.
        /// </summary>
        public static string ExamplesMissing
            => P("找不到範例資料夾（安裝不完整）",
                 "The examples folder was not found (the installation is incomplete).",
                 "サンプルフォルダーが見つかりません（インストールが不完全です）。");

        public static string AreaPositive => P("開發面積需為正數", "The development area must be a positive number.", "開発面積は正の数で入力してください。");

        public static string SelectHornerStation => P("請選擇 Horner 測站", "Choose a Horner station.", "Horner 観測所を選択してください。");

        public static string SelectDistribution
            => P("請選擇機率分布（應依適合度檢定選定）",
                 "Choose a probability distribution (select it by a goodness-of-fit test).",
                 "確率分布を選択してください（適合度検定で選定）。");

        public static string SelectPStation => P("請選擇年平均降雨量測站", "Choose a mean annual rainfall station.", "年平均降水量の観測所を選択してください。");

        public static string RainPositive => P("年平均降雨量需為正數", "Mean annual rainfall must be a positive number.", "年平均降水量は正の数で入力してください。");

        public static string SelectFolder => P("請選擇存放資料夾", "Choose a folder.", "保存先フォルダーを選択してください。");

        /// <summary>
        /// The path is inserted verbatim and in full, and the advice covers both ways out: renaming
        /// the project or choosing another folder.
        /// </summary>
        public static string DuplicateFile(string path)
            => P("已有同名專案檔：" + path + "（請改專案名稱或資料夾）",
                 "A project file with the same name already exists: " + path + " (change the project name or folder).",
                 "同名のプロジェクトファイルが既にあります：" + path + "（プロジェクト名またはフォルダーを変更してください）");

        /// <summary>
        /// CreateFailed and WriteFailed append the error text unchanged after a colon. They differ
        /// only in the leading phrase, which names the step that failed.
        /// </summary>
        public static string CreateFailed(string error) => P("建立失敗：" + error, "Could not create the project: " + error, "作成できませんでした：" + error);

        public static string WriteFailed(string error) => P("寫入失敗：" + error, "Could not write the files: " + error, "書き込めませんでした：" + error);
    }
}
