
/*
 * Supplies the localized texts of the submission version tree window: node kinds, column headers,
 * buttons, and the status lines for node creation, licensed archiving, archive verification,
 * integrity checks, comparison and handover. As in the other text classes, every member goes
 * through P, which hands Chinese, English and Japanese variants to UiI18n.Pick. Result messages
 * start with a check or cross mark. WitnessSuffix and ArchiveInfo return fragments whose
 * separators fit the slots they fill in ArchiveInfo and in VerifyPassed and VerifyFailed.
 */
namespace HydroStudio;

/// <summary>Display strings for the submission version tree (English / Japanese localization).</summary>
internal static class SnapshotText
{
    /// <summary>
    /// All three variants are evaluated before UiI18n.Pick chooses; keep the argument order zh, en,
    /// ja in every member.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string Archived => P("已封存", "Archived", "アーカイブ済み");
    public static string NotArchived => P("未封存", "Not archived", "未アーカイブ");

    /// <summary>
    /// These are the short kind labels; the KindItem members below keep the lowercase token start,
    /// working, submitted or abandoned in every language, with the translated gloss after it.
    /// </summary>
    public static string KindStart => P("起始", "Start", "起点");
    public static string KindWorking => P("作業", "Working", "作業");
    public static string KindSubmitted => P("送審", "Submitted", "審査提出");
    public static string KindAbandoned => P("廢案", "Abandoned", "廃案");

    public static string KindItemStart => P("start 起始", "start (initial)", "start（起点）");
    public static string KindItemWorking => P("working 作業", "working (in progress)", "working（作業）");
    public static string KindItemSubmitted => P("submitted 送審", "submitted (for review)", "submitted（審査提出）");
    public static string KindItemAbandoned => P("abandoned 廢案", "abandoned (dropped)", "abandoned（廃案）");

    public static string SaveProjectFirst => P("送審版本樹需先將專案儲存為檔案", "Save the project to a file before using the submission version tree", "提出版ツリーを使うには、先にプロジェクトをファイルに保存してください");
    /// <summary>
    /// The file name follows an em dash, unchanged, in all three variants.
    /// </summary>
    public static string WindowTitle(string fileName) => P("送審版本樹 — " + fileName, "Submission Version Tree — " + fileName, "提出版ツリー — " + fileName);
    public static string Note => P("每個節點為專案檔之唯讀快照，節點識別碼為其內容之雜湊鏈；快照存於專案檔旁之 .history 資料夾。建立節點以磁碟上已儲存之專案檔為準。", "Each node is a read-only snapshot of the project file, and its ID is a hash chain of its contents; snapshots are kept in the .history folder next to the project file. Nodes are created from the project file as saved on disk.", "各ノードはプロジェクトファイルの読み取り専用スナップショットで、ノード ID はその内容のハッシュチェーンです。スナップショットはプロジェクトファイルの隣の .history フォルダーに保存されます。ノードはディスクに保存済みのプロジェクトファイルから作成します。");
    public static string KindLabel => P("類別", "Kind", "種別");
    public static string ReasonLabel => P("事由（廢案原因、變更事由、委員意見）", "Reason (why abandoned, reason for change, reviewer comments)", "事由（廃案理由、変更理由、委員の意見）");
    public static string RefNoLabel => P("文號", "Ref. no.", "文書番号");
    public static string AuthorLabel => P("建立人", "Created by", "作成者");
    public static string ColNode => P("節點", "Node", "ノード");
    public static string ColParent => P("上層", "Parent", "親");
    public static string ColKind => P("類別", "Kind", "種別");
    public static string ColCreated => P("建立時間", "Created", "作成日時");
    public static string ColAuthor => P("建立人", "Created by", "作成者");
    public static string ColRefNo => P("文號", "Ref. no.", "文書番号");
    public static string ColReason => P("事由", "Reason", "事由");
    public static string ColEngine => P("引擎版本", "Engine", "エンジン");
    public static string ColPending => P("待確認參數", "Pending", "未確認");
    public static string ColArchive => P("正版封存", "Archive", "アーカイブ");

    public static string Archiving(string node)
        => P("正在以節點 " + node + " 之快照計算並建立正版封存…", "Calculating from the snapshot of node " + node + " and creating a licensed archive…", "ノード " + node + " のスナップショットで計算し、正規アーカイブを作成しています…");

    /// <summary>
    /// All four values are interpolated into every variant before one is chosen; English covers the
    /// plural of files with "(s)".
    /// </summary>
    public static string ArchiveCreated(string node, int files, string licensee, string licenseNo)
        => P($"✓ 已建立正版封存：節點 {node}、{files} 檔（{licensee}，授權編號 {licenseNo}）。授權到期後仍可開啟查閱並原貌重印。",
             $"✓ Licensed archive created: node {node}, {files} file(s) ({licensee}, license no. {licenseNo}). It can still be opened and reprinted as archived after the license expires.",
             $"✓ 正規アーカイブを作成しました：ノード {node}、{files} ファイル（{licensee}、ライセンス番号 {licenseNo}）。ライセンス期限後も開いて閲覧し、原本どおり再印刷できます。");
    public static string ArchiveFailed(string error) => P("✗ 未建立正版封存：" + error, "✗ Licensed archive not created: " + error, "✗ 正規アーカイブを作成できませんでした：" + error);
    public static string CreateNodeButton => P("建立節點", "Create node", "ノードを作成");
    public static string UnsavedChanges => P("✗ 專案有未儲存之變更：請先儲存再建立節點", "✗ The project has unsaved changes: save before creating a node", "✗ プロジェクトに未保存の変更があります：保存してからノードを作成してください");
    public static string NodeCreated(string node) => P("✓ 已建立節點 " + node, "✓ Node " + node + " created", "✓ ノード " + node + " を作成しました");
    /// <summary>
    /// The English variant starts with a space, and zh and ja use full-width parentheses; the
    /// quoted button name repeats ArchiveSelectedButton's text in each language, so changing one
    /// means changing the other.
    /// </summary>
    public static string TrialNoArchive => P("（試用評估版不建立正版封存；啟用授權後可按「正版封存所選送審節點」補建）", " (the trial edition does not create licensed archives; after activating a license, use \"Archive selected submitted node\" to create one)", "（評価版では正規アーカイブを作成しません。ライセンス有効化後に「選択した提出ノードを正規アーカイブ」で作成できます）");
    public static string ArchiveSelectedButton => P("正版封存所選送審節點", "Archive selected submitted node", "選択した提出ノードを正規アーカイブ");
    public static string SelectOneSubmitted => P("請選取一個送審節點", "Select one submitted node", "提出ノードを 1 つ選択してください");
    public static string OnlySubmitted => P("僅送審節點可建立正版封存", "Only submitted nodes can be archived", "正規アーカイブを作成できるのは提出ノードのみです");
    public static string VerifyArchiveButton => P("查驗封存", "Verify archive", "アーカイブを検証");
    public static string SelectOneNode => P("請選取一個節點", "Select one node", "ノードを 1 つ選択してください");

    /// <summary>
    /// witness is placed directly after the file count with no separator, which is why
    /// WitnessSuffix supplies its own leading "；", "; " or "。". The English variant also starts
    /// with a space, matching the info slot in VerifyPassed and VerifyFailed, which has none before
    /// it.
    /// </summary>
    public static string ArchiveInfo(string produced, string licensee, string licenseNo, int files, string witness)
        => P($"（{produced} 封存；{licensee}，授權編號 {licenseNo}；{files} 檔{witness}）",
             $" (archived {produced}; {licensee}, license no. {licenseNo}; {files} file(s){witness})",
             $"（{produced} アーカイブ。{licensee}、ライセンス番号 {licenseNo}。{files} ファイル{witness}）");
    public static string WitnessSuffix(string witness) => P("；" + witness, "; " + witness, "。" + witness);

    /// <summary>
    /// info is inserted directly after the node phrase with no separator, so any spacing must come
    /// from the info text itself.
    /// </summary>
    public static string VerifyPassed(string node, string info)
        => P($"✓ 節點 {node} 封存查驗通過{info}：簽章、授權證書、節點與輸入指紋、清單與各檔指紋均相符",
             $"✓ Archive of node {node} verified{info}: signature, license certificate, node and input fingerprints, manifest and file fingerprints all match",
             $"✓ ノード {node} のアーカイブ検証に合格しました{info}：署名、ライセンス証明書、ノードと入力の指紋、一覧と各ファイルの指紋がすべて一致します");

    /// <summary>
    /// problems is appended after the colon as given, with no truncation or formatting.
    /// </summary>
    public static string VerifyFailed(string node, string info, string problems)
        => P($"✗ 節點 {node} 封存查驗未通過{info}：{problems}",
             $"✗ Archive of node {node} failed verification{info}: {problems}",
             $"✗ ノード {node} のアーカイブ検証に不合格{info}：{problems}");
    public static string ReprintButton => P("原貌重印…", "Reprint as archived…", "原本どおり再印刷…");
    public static string SelectArchivedNode => P("請選取一個已封存之節點", "Select one archived node", "アーカイブ済みのノードを 1 つ選択してください");
    public static string ReprintFolderTitle => P("原貌重印 — 選擇資料夾", "Reprint as Archived — Choose Folder", "原本どおり再印刷 — フォルダーを選択");
    public static string VerifyIntegrityButton => P("查驗完整性", "Verify integrity", "完全性を検証");
    public static string IntegrityOk => P("✓ 各節點之快照指紋與識別碼均相符", "✓ Snapshot fingerprints and IDs of all nodes match", "✓ すべてのノードのスナップショット指紋と ID が一致します");
    /// <summary>
    /// English puts a colon after the node, while zh separates the node and problem with only a
    /// space.
    /// </summary>
    public static string IntegrityIssue(string node, string problem) => P("節點 " + node + " " + problem, "node " + node + ": " + problem, "ノード " + node + "：" + problem);
    public static string IntegrityFailed(string issues) => P("✗ 發現不符：" + issues, "✗ Mismatches found: " + issues, "✗ 不一致があります：" + issues);
    public static string CompareButton => P("比較所選兩節點", "Compare two selected nodes", "選択した 2 ノードを比較");
    /// <summary>
    /// The two-node requirement matches CompareButton, and the Ctrl+click hint tells the user how
    /// to make a multiple selection.
    /// </summary>
    public static string SelectTwoNodes => P("請選取兩個節點（Ctrl＋點選）", "Select two nodes (Ctrl+click)", "ノードを 2 つ選択してください（Ctrl＋クリック）");
    public static string DiffTitle(string a, string b) => P("節點差異 " + a + " → " + b, "Node Differences " + a + " → " + b, "ノードの差分 " + a + " → " + b);
    public static string HandoverButton => P("交接摘要", "Handover summary", "引継ぎ概要");
    public static string HandoverTitle => P("專案交接摘要", "Project Handover Summary", "プロジェクト引継ぎ概要");
    public static string OpenFolderButton => P("開啟快照資料夾", "Open snapshot folder", "スナップショットフォルダーを開く");
    public static string NoNodesYet => P("尚未建立任何節點", "No nodes have been created yet", "ノードはまだ作成されていません");
}
