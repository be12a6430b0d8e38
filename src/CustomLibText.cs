/*
 * Supplies every user-visible string for the custom engineering library feature. This covers
 * mounting and opening library files, import checks, approval signing, picking records into a
 * project, comparing versions and the brand display option. Each member passes a Chinese, an
 * English and a Japanese variant to UiI18n.Pick through P and returns what that call yields.
 * Properties are expression-bodied, so the pick runs again on every read and is never cached.
 * Methods with parameters insert the same arguments into all three variants before the pick.
 */
using System;

namespace HydroStudio
{
    /// <summary>Dialog strings for the user's custom engineering library.</summary>
    internal static class CustomLibText
    {
        /// <summary>
        /// This is the single route to UiI18n.Pick, and every caller must keep the argument order
        /// Chinese, English, Japanese, because a swapped pair would silently show the wrong
        /// language. All three arguments are evaluated before Pick runs, so interpolated variants
        /// are formatted even when they are not shown.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);
        public static string StateNormal => P("正常", "OK", "正常");
        public static string UnknownError => P("未知錯誤", "Unknown error", "不明なエラー");
        /// <summary>
        /// Returns the bare library name, without the parenthetical freeze note that DialogTitle
        /// adds.
        /// </summary>
        public static string UndoStep => P("自訂工程資料庫", "Custom engineering library", "カスタム技術ライブラリ");
        /// <summary>
        /// The warnings text is inserted verbatim, so several warnings must be joined before the
        /// call. For example, lib "Pumps", code "P-01" and warnings "w1" give the English text
        /// Custom library "Pumps", code P-01: w1.
        /// </summary>
        public static string LibWarning(string lib, string code, string warnings)
            => P($"自訂資料庫「{lib}」代號 {code}：{warnings}",
                 $"Custom library \"{lib}\", code {code}: {warnings}",
                 $"カスタムライブラリ「{lib}」コード {code}：{warnings}");

        /// <summary>
        /// Chinese and Japanese use a full-width semicolon with no space, because full-width
        /// punctuation carries its own spacing, while English uses a semicolon plus a space.
        /// Joining "a" and "b" gives "a; b" in English and "a；b" in Chinese.
        /// </summary>
        public static string NoteSeparator => P("；", "; ", "；");
        /// <summary>
        /// Chinese and Japanese use the enumeration comma 、 and English uses a comma plus a space.
        /// </summary>
        public static string ListSeparator => P("、", ", ", "、");

        /// <summary>
        /// Built by concatenation rather than interpolation. For lib "L1" and code "C2" the English
        /// text is "L1" code C2. No separator is appended, so several notes need one placed between
        /// them before they go into UpdateHint.
        /// </summary>
        public static string UpdateNote(string lib, string code) => P("「" + lib + "」代號 " + code, "\"" + lib + "\" code " + code, "「" + lib + "」コード " + code);
        /// <summary>
        /// Count and notes are inserted as given, with notes wrapped in parentheses. The English
        /// "record(s)" keeps the sentence grammatical for any count, including 1.
        /// </summary>
        public static string UpdateHint(int count, string notes)
            => P($"公司資料庫已有新版數值：{count} 筆選用紀錄與掛載之資料庫內容不同（{notes}）。已選用之數值不變，可於「自訂工程資料庫」預覽差異後決定是否重新選用。",
                 $"The company library has newer values: {count} picked record(s) differ from the mounted library ({notes}). Picked values stay unchanged; preview the differences in \"Custom engineering library\" and decide whether to pick again.",
                 $"社内ライブラリに新しい値があります：選択済みの {count} 件がマウント中のライブラリと異なります（{notes}）。選択済みの値は変わりません。「カスタム技術ライブラリ」で差分を確認してから再選択するか判断してください。");

        /// <summary>
        /// Badge(3) yields "● Company library has newer values (3)" in English; the bullet glyph is
        /// part of every variant.
        /// </summary>
        public static string Badge(int count) => P($"● 公司資料庫已有新版數值（{count}）",
                                                    $"● Company library has newer values ({count})",
                                                    $"● 社内ライブラリに新しい値あり（{count}）");

        /// <summary>
        /// The hint is placed first and unchanged, and the click instruction follows on its own
        /// line after a newline.
        /// </summary>
        public static string BadgeTip(string hint)
            => P(hint + "\n按一下開啟「自訂工程資料庫」",
                 hint + "\nClick to open \"Custom engineering library\"",
                 hint + "\nクリックで「カスタム技術ライブラリ」を開きます");

        /// <summary>
        /// Chinese and Japanese use full-width parentheses with no space, while English adds a
        /// space before ASCII parentheses. For example, name "Lib" and version "2.1" give Lib（2.1）
        /// and Lib (2.1).
        /// </summary>
        public static string LibWithVersion(string name, string version) => P(name + "（" + version + "）", name + " (" + version + ")", name + "（" + version + "）");
        /// <summary>
        /// Short form of the approval state; ApprovalValid gives the long form with the producing
        /// details.
        /// </summary>
        public static string ApprovedBy(string by) => P("核定庫（" + by + "）", "Approved (" + by + ")", "承認済み（" + by + "）");
        public static string NotApproved => P("未核定", "Not approved", "未承認");

        public static string OpenProjectFirst => P("請先開啟專案", "Open a project first", "先にプロジェクトを開いてください");

        // ---- "Custom engineering library" dialog ----
        public static string DialogTitle => P("自訂工程資料庫（選用即固化）", "Custom Engineering Library (values frozen when picked)", "カスタム技術ライブラリ（選択時に値を固定）");

        /// <summary>
        /// A single paragraph with no newline characters, stating the freeze-on-pick and
        /// report-citation rules; all three variants carry the same content.
        /// </summary>
        public static string DialogNote => P(
            "資料庫檔為逗號分隔文字（*.hylib.csv；UTF-8 或 Big5），由貴單位自行保管，本程式只讀取、不改寫、不加密。選用之紀錄其數值寫入專案參數並固化於專案檔：他人未持有資料庫亦可開啟計算，資料庫日後更新亦不改變已選用之數值。來自自訂資料庫之參數於計算書標註出處並列入附錄彙整表，須經簽證技師複核。",
            "Library files are comma-separated text (*.hylib.csv; UTF-8 or Big5) kept by your organization; this program only reads them and never rewrites or encrypts them. The values of a picked record are written into the project parameters and frozen in the project file: others can open and calculate the project without the library, and later library updates do not change picked values. Parameters from a custom library are cited in the calculation report and listed in an appendix summary table, and must be reviewed by the certifying engineer.",
            "ライブラリファイルはカンマ区切りテキスト（*.hylib.csv、UTF-8 または Big5）で、貴社で管理します。本プログラムは読み取るだけで、書き換えや暗号化はしません。選択したレコードの値はプロジェクトのパラメータに書き込まれ、プロジェクトファイルに固定されます。ライブラリを持たない人も開いて計算でき、後でライブラリが更新されても選択済みの値は変わりません。カスタムライブラリ由来のパラメータは計算書に出典を記載し、付録の一覧表に掲載します。認証技師による確認が必要です。");

        /// <summary>
        /// The bracketed [custom] token is left untranslated and reads the same in all three
        /// languages.
        /// </summary>
        public static string PickHeading => P("本專案已選用之自訂紀錄（固化於專案檔 [custom]）", "Custom records picked in this project (frozen in the project file [custom])", "このプロジェクトで選択済みのカスタムレコード（プロジェクトファイル [custom] に固定）");

        /// <summary>
        /// Column header texts, one per column. ColCode and ColName are separate headers, while
        /// ColCodeName combines both in one header.
        /// </summary>
        public static string ColKind => P("類別", "Category", "区分");
        public static string ColLibVersion => P("資料庫（版本）", "Library (version)", "ライブラリ（バージョン）");
        public static string ColCodeName => P("代號與名稱", "Code and name", "コードと名称");
        public static string ColTarget => P("帶入對象", "Target", "適用先");
        public static string ColApproved => P("核定", "Approval", "承認");
        public static string ColStatus => P("狀態與注意事項", "Status and notes", "状態と注意事項");
        public static string ColCode => P("代號", "Code", "コード");
        public static string ColName => P("名稱", "Name", "名称");
        public static string ColBasis => P("依據與佐證", "Basis and evidence", "根拠と裏付け");

        /// <summary>
        /// There are three alternative headings for the targets area: one before a record is
        /// chosen, one with a count of available targets, and one when none exist.
        /// </summary>
        public static string TargetsHeading => P("帶入對象（先選左側紀錄）", "Targets (select a record on the left first)", "適用先（先に左のレコードを選択）");
        /// <summary>
        /// The count is inserted directly, and the English wording has no plural form to adjust.
        /// </summary>
        public static string TargetsAvailable(int count) => P($"帶入對象（{count} 個可帶入）", $"Targets ({count} available)", $"適用先（{count} 件適用可）");
        public static string NoTargets => P("帶入對象：本專案無可帶入此類別之項目", "Targets: this project has no items of this category", "適用先：このプロジェクトにはこの区分の項目がありません");
        /// <summary>
        /// ApproverNameRequired quotes this label in each language, so changing this wording means
        /// changing that message to match.
        /// </summary>
        public static string PickedBy => P("選用人", "Picked by", "採用者");

        /// <summary>
        /// Explains that mounted files live in user settings and are checked for newer versions
        /// when a project opens.
        /// </summary>
        public static string MountTip => P(
            "已掛載之資料庫檔（存於使用者設定，不寫入專案檔）；選取即開啟。開啟專案時會比對掛載之資料庫是否已有新版",
            "Mounted library files (stored in user settings, not in the project file); select one to open it. When a project is opened, mounted libraries are checked for newer versions",
            "マウント済みのライブラリファイル（ユーザー設定に保存し、プロジェクトファイルには書き込みません）。選択すると開きます。プロジェクトを開くと、マウント済みライブラリに新しい版があるか照合します");
        public static string LibFile(string path) => P("資料庫檔：" + path, "Library file: " + path, "ライブラリファイル：" + path);

        /// <summary>Import-check failure of a library file.</summary>
        public static string ImportCheckFailedTitle => P("自訂資料庫匯入檢查未通過", "Custom Library Import Check Failed", "カスタムライブラリの取込みチェック不合格");
        public static string ImportCheckFailed => P("匯入檢查未通過（明細已另開視窗列出，請依列號修正後重新開啟）", "Import check failed (details are listed in a separate window; fix the listed rows and open the file again)", "取込みチェックに不合格でした（詳細は別ウインドウに表示しています。行番号に従って修正し、開き直してください）");

        // ---- Library info / approval ----
        public static string ApprovalNone => P("未核定（無核定簽章檔）", "Not approved (no approval signature file)", "未承認（承認署名ファイルなし）");
        /// <summary>
        /// Licensee and witness are concatenated with no separator between them, so witness is
        /// expected already prefixed, as WitnessSuffix produces it. An empty witness leaves the
        /// text ending at licensee. With by X, produced P, licensee L and witness
        /// WitnessSuffix("W"), the English result is Approved library: approved by X (P; L; W).
        /// </summary>
        public static string ApprovalValid(string by, string produced, string licensee, string witness)
            => P($"核定庫：核定人 {by}（{produced}；{licensee}{witness}）",
                 $"Approved library: approved by {by} ({produced}; {licensee}{witness})",
                 $"承認済みライブラリ：承認者 {by}（{produced}；{licensee}{witness}）");
        /// <summary>
        /// The leading separator for the witness lives here rather than in ApprovalValid, so
        /// leaving the witness out needs no change there.
        /// </summary>
        public static string WitnessSuffix(string witness) => P("；" + witness, "; " + witness, "；" + witness);
        /// <summary>
        /// Starts with an ideographic space (U+3000) in Chinese and Japanese and with two ASCII
        /// spaces in English. LibInfo appends this text directly after the approval text with no
        /// separator of its own.
        /// </summary>
        public static string Confidential(string text) => P("\u3000營業秘密聲明：" + text, "  Trade secret notice: " + text, "\u3000営業秘密の表示：" + text);

        /// <summary>
        /// Fields are divided by full-width bars in Chinese and Japanese and by " | " in English.
        /// Approval and confidential are joined with nothing in between, and the file path goes on
        /// a second line after a newline. The count is shown as given, with "record(s)" covering
        /// any value.
        /// </summary>
        public static string LibInfo(string name, string version, string kind, int count, string encoding, string approval, string confidential, string path)
            => P($"資料庫「{name}」版本 {version}｜類別：{kind}｜{count} 筆｜編碼 {encoding}｜{approval}{confidential}\n檔案：{path}",
                 $"Library \"{name}\" version {version} | Category: {kind} | {count} record(s) | Encoding {encoding} | {approval}{confidential}\nFile: {path}",
                 $"ライブラリ「{name}」バージョン {version}｜区分：{kind}｜{count} 件｜文字コード {encoding}｜{approval}{confidential}\nファイル：{path}");
        public static string Opened(int count) => P($"已開啟並通過匯入檢查：{count} 筆", $"Opened and passed the import check: {count} record(s)", $"開いて取込みチェックに合格しました：{count} 件");

        // ---- Open library file ----
        public static string OpenLibButton => P("開啟資料庫檔…", "Open library file…", "ライブラリファイルを開く…");
        /// <summary>
        /// Uses the pipe-separated filter format of the .NET file dialogs: description and pattern
        /// alternate, and patterns within one entry are split by semicolons. Only the descriptions
        /// are translated; the patterns are identical in every language and the entries must stay
        /// in pairs. Plain *.csv is accepted as well as *.hylib.csv, and a third entry allows all
        /// files.
        /// </summary>
        public static string LibFilter => P("自訂資料庫 (*.hylib.csv;*.csv)|*.hylib.csv;*.csv|所有檔案 (*.*)|*.*",
                                            "Custom library (*.hylib.csv;*.csv)|*.hylib.csv;*.csv|All files (*.*)|*.*",
                                            "カスタムライブラリ (*.hylib.csv;*.csv)|*.hylib.csv;*.csv|すべてのファイル (*.*)|*.*");
        public static string OpenLibTitle => P("選取自訂資料庫檔", "Select a Custom Library File", "カスタムライブラリファイルを選択");

        // ---- Mounting ----
        public static string MountedLabel => P("已掛載", "Mounted", "マウント済み");
        /// <summary>
        /// SelectMountedFirst quotes the wording of MountedLabel in each language, so the two must
        /// change together.
        /// </summary>
        public static string UnmountButton => P("卸載", "Unmount", "マウント解除");
        public static string UnmountTip => P("自掛載清單移除所選之資料庫（不刪除檔案）", "Remove the selected library from the mounted list (the file is not deleted)", "選択したライブラリをマウント一覧から外します（ファイルは削除しません）");
        public static string SelectMountedFirst => P("請先於「已掛載」選取資料庫", "Select a library under \"Mounted\" first", "先に「マウント済み」でライブラリを選択してください");
        /// <summary>
        /// Confirms that unmounting touches neither the library file nor any picked record.
        /// </summary>
        public static string Unmounted => P("已自掛載清單移除（資料庫檔本身不變動；已選用之紀錄不受影響）",
                                            "Removed from the mounted list (the library file itself is unchanged; picked records are not affected)",
                                            "マウント一覧から外しました（ライブラリファイル自体は変わらず、選択済みのレコードにも影響しません）");

        // ---- New-version difference preview (no project file write) ----
        public static string PreviewUpdateButton => P("預覽新版差異", "Preview new version differences", "新しい版の差分をプレビュー");
        /// <summary>
        /// Describes a trial calculation that leaves the project file unchanged, as
        /// PreviewUpdateTitle's table presents.
        /// </summary>
        public static string PreviewUpdateTip => P("以掛載之新版資料庫試算，列出欄位差異與計算結果之變動（專案檔不變更）",
                                                   "Run a trial calculation with the newer mounted library and list the field differences and changes in results (the project file is not changed)",
                                                   "マウント中の新しい版のライブラリで試算し、項目の差分と計算結果の変化を一覧表示します（プロジェクトファイルは変更しません）");
        public static string PreviewUpdateTitle => P("原選用版對新版參數與計算結果差異表", "Picked Version vs. New Version: Parameter and Result Differences", "選択時の版と新しい版のパラメータ・計算結果の差分表");

        // ---- Template save ----
        public static string TemplateKindLabel => P("範本類別", "Template category", "テンプレートの区分");
        public static string SaveTemplateButton => P("另存空白範本…", "Save blank template…", "空のテンプレートを保存…");
        /// <summary>
        /// Tells the user to fill in the blank template in a spreadsheet and save it as
        /// comma-separated text.
        /// </summary>
        public static string SaveTemplateTip => P("產生含檔頭與欄位名稱列之空白資料庫檔，可用試算表軟體填寫後另存為逗號分隔文字",
                                                  "Create a blank library file with the header and field name rows; fill it in with spreadsheet software and save it as comma-separated text",
                                                  "ヘッダーと項目名の行を含む空のライブラリファイルを作成します。表計算ソフトで入力し、カンマ区切りテキストとして保存してください");
        /// <summary>
        /// Has a single entry limited to *.hylib.csv, unlike LibFilter, which also accepts plain
        /// .csv files and all files.
        /// </summary>
        public static string TemplateFilter => P("自訂資料庫 (*.hylib.csv)|*.hylib.csv", "Custom library (*.hylib.csv)|*.hylib.csv", "カスタムライブラリ (*.hylib.csv)|*.hylib.csv");
        /// <summary>
        /// Warns that field names embed units, so renamed columns would no longer be the names the
        /// template wrote.
        /// </summary>
        public static string TemplateSaved(string path) => P("已另存空白範本（檔頭與欄位名稱列；欄名內含單位，請勿更改欄名）：" + path,
                                                             "Saved a blank template (header and field name rows; field names include units, do not change them): " + path,
                                                             "空のテンプレートを保存しました（ヘッダーと項目名の行。項目名に単位を含むため変更しないでください）：" + path);

        // ---- Approval action ----
        public static string ApproveButton => P("核定此資料庫（需事務所版以上）…", "Approve this library (Firm edition or higher)…", "このライブラリを承認（事務所版以上）…");
        public static string OpenLibFirst => P("請先開啟資料庫檔", "Open a library file first", "先にライブラリファイルを開いてください");
        /// <summary>
        /// This is the refusal for a license plan without approval publishing; ApproveTrial is the
        /// variant shown for the trial edition. Both name the same two editions.
        /// </summary>
        public static string ApproveNotInPlan => P("目前之授權方案不含核定庫發佈權：發佈核定庫需「事務所共享版」或「企業版」授權。此資料庫仍可掛載、選用與匯出",
                                                   "Your current license plan does not include publishing approved libraries: this requires a \"Firm Shared Edition\" or \"Enterprise Edition\" license. This library can still be mounted, picked from and exported",
                                                   "現在のライセンスプランには承認済みライブラリの発行権が含まれていません：発行には「事務所共有版」または「企業版」のライセンスが必要です。このライブラリのマウント、選択、出力は引き続き可能です");
        public static string ApproveTrial => P("發佈核定庫需「事務所共享版」或「企業版」授權（目前為試用評估版）",
                                               "Publishing an approved library requires a \"Firm Shared Edition\" or \"Enterprise Edition\" license (currently trial edition)",
                                               "承認済みライブラリの発行には「事務所共有版」または「企業版」のライセンスが必要です（現在は評価版）");
        /// <summary>
        /// Points at the field labelled by PickedBy, which doubles as the approver name entry.
        /// </summary>
        public static string ApproverNameRequired => P("請於「選用人」欄填寫核定人姓名", "Enter the approver's name in \"Picked by\"", "「採用者」欄に承認者の氏名を入力してください");
        /// <summary>
        /// Blank lines (\n\n) set the path and the approver apart as separate paragraphs. The text
        /// states that a .sig file is written beside the library and that later edits to the
        /// library make verification fail.
        /// </summary>
        public static string ApproveConfirm(string path, string by)
            => P($"將以本機授權之簽章金鑰對下列資料庫檔之內容簽章，發佈為核定庫（於同資料夾寫出 .sig 簽章檔；資料庫檔本身不變）：\n\n{path}\n\n核定人：{by}\n\n核定後若資料庫檔內容變動，簽章查驗即不通過，須重新核定。",
                 $"The contents of the following library file will be signed with this computer's license signing key and published as an approved library (a .sig signature file is written to the same folder; the library file itself is unchanged):\n\n{path}\n\nApprover: {by}\n\nIf the library file changes after approval, signature verification fails and it must be approved again.",
                 $"次のライブラリファイルの内容を、本機のライセンス署名鍵で署名し、承認済みライブラリとして発行します（同じフォルダーに .sig 署名ファイルを書き出します。ライブラリファイル自体は変わりません）：\n\n{path}\n\n承認者：{by}\n\n承認後にライブラリファイルの内容が変わると署名の検証に不合格となり、再承認が必要です。");
        public static string ApproveCaption => P("核定資料庫", "Approve Library", "ライブラリの承認");
        /// <summary>
        /// Says the approval becomes visible to other users who open the same file from a shared
        /// folder.
        /// </summary>
        public static string Approved => P("已核定並寫出簽章檔；共用資料夾內之其他使用者開啟此資料庫時將顯示為核定庫", "Approved and signature file written; other users opening this library from the shared folder will see it as an approved library", "承認して署名ファイルを書き出しました。共有フォルダー内の他のユーザーがこのライブラリを開くと承認済みライブラリとして表示されます");

        // ---- Picking (freeze into the open project file) ----
        public static string PickButton => P("帶入專案（固化）", "Apply to project (freeze)", "プロジェクトに適用（固定）");
        public static string SelectRecordFirst => P("請先選取資料庫紀錄", "Select a library record first", "先にライブラリのレコードを選択してください");
        public static string SelectTarget => P("請選取帶入對象", "Select a target", "適用先を選択してください");
        /// <summary>
        /// The Japanese variant is built by concatenation rather than interpolation, with the same
        /// result. Target and code are inserted as given, and the text asks the user to
        /// recalculate.
        /// </summary>
        public static string Picked(string target, string code)
            => P($"已帶入 {target} 並固化紀錄 {code}；請重新計算。計算書將標註出處並列入自訂參數彙整表",
                 $"Applied to {target} and froze record {code}; please recalculate. The calculation report will cite the source and list it in the custom parameter summary table",
                 target + " に適用し、レコード " + code + " を固定しました。再計算してください。計算書に出典を記載し、カスタムパラメータ一覧表に掲載します");

        // ---- Comparison against a different open library ----
        public static string CompareButton => P("與目前開啟之資料庫比較差異", "Compare with the open library", "開いているライブラリと差分を比較");
        /// <summary>
        /// Paired with OpenNewLibFirst, which is the message used when no second library is open to
        /// compare against.
        /// </summary>
        public static string CompareTip => P("列出已選用紀錄與目前開啟之資料庫內容之差異，並以新版數值試算結果之變動（專案檔不變更）",
                                             "List the differences between picked records and the open library, and run a trial calculation with the new values to show the changes in results (the project file is not changed)",
                                             "選択済みのレコードと開いているライブラリの差分を一覧表示し、新しい値で試算した計算結果の変化を示します（プロジェクトファイルは変更しません）");
        public static string OpenNewLibFirst => P("請先開啟欲比較之資料庫檔（新版）", "Open the library file (new version) to compare with first", "先に比較するライブラリファイル（新しい版）を開いてください");
        public static string CompareTitle => P("自訂資料庫新版差異對照", "Custom Library: New Version Differences", "カスタムライブラリ新版の差分比較");

        // ---- Deviation rationale ----
        public static string DeviationTip => P("帶入後另行修改參數之原因", "Reason for changing the parameter after it was applied", "適用後にパラメータを変更した理由");
        /// <summary>
        /// DeviationTip describes what this button records: why a parameter was changed after it
        /// was applied.
        /// </summary>
        public static string RecordDeviationButton => P("記錄偏離原因", "Record deviation reason", "逸脱理由を記録");
        public static string SelectPickFirst => P("請先選取選用紀錄", "Select a picked record first", "先に選択済みのレコードを選択してください");
        public static string DeviationRecorded => P("已記錄偏離原因", "Deviation reason recorded", "逸脱理由を記録しました");

        // ---- Remove pick (does not undo the frozen values) ----
        public static string RemovePickButton => P("移除選用紀錄", "Remove picked record", "選択済みレコードを削除");
        /// <summary>
        /// Removing a pick deletes only the source record; the parameter values it wrote stay in
        /// the project.
        /// </summary>
        public static string PickRemoved => P("已移除選用紀錄（專案參數之值不變，僅移除出處紀錄）",
                                              "Picked record removed (the project parameter values are unchanged; only the source record is removed)",
                                              "選択済みレコードを削除しました（プロジェクトのパラメータ値は変わらず、出典の記録のみ削除します）");

        // ---- Internal brand/model display ----
        public static string BrandInternal => P("計算書併列內部原型之廠牌型號（內部檢視；不得用於公開招標文件）",
                                                "Show internal brand and model names in the calculation report (internal review only; not for public tender documents)",
                                                "計算書に社内原型のメーカー・型番を併記（社内確認用。公開入札図書には使用しないでください）");
        /// <summary>
        /// Option text for appending "or equivalent" to public specification names.
        /// </summary>
        public static string OrEquivalent => P("公開規格名稱加註「或同等品」", "Add \"or equivalent\" to public specification names", "公開仕様名に「または同等品」を付記");
        /// <summary>
        /// BrandInternalOn and BrandInternalOff are the two confirmations for the BrandInternal
        /// option; the "on" text reminds the user to uncheck it for public tender documents.
        /// </summary>
        public static string BrandInternalOn => P("構件名稱改為內部檢視（併列廠牌型號）；公開招標文件請取消勾選",
                                                  "Component names switched to internal review (with brand and model); uncheck for public tender documents",
                                                  "部材名を社内確認用（メーカー・型番を併記）に切り替えました。公開入札図書ではチェックを外してください");
        public static string BrandInternalOff => P("構件名稱採公開規格名稱（不印廠牌與型號）", "Component names use public specification names (no brand or model printed)", "部材名は公開仕様名を使用します（メーカー・型番は印字しません）");

        /// <summary>
        /// The path sits mid-sentence, and the following parenthesis states that picked records do
        /// not depend on the missing file.
        /// </summary>
        public static string MountedMissing(string path) => P("找不到掛載之資料庫檔：" + path + "（已選用之紀錄固化於專案檔，計算不受影響）",
                                                              "Mounted library file not found: " + path + " (picked records are frozen in the project file, so calculations are not affected)",
                                                              "マウント済みのライブラリファイルが見つかりません：" + path + "（選択済みのレコードはプロジェクトファイルに固定されているため、計算には影響しません）");
    }
}
