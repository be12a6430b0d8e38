/*
 * Supplies the user-facing strings for the security and privacy whitepaper window, its save and
 * copy actions, and the exported document. Each member is a static property or method that passes
 * its Chinese, English and Japanese texts to P, in that order. Every member is expression-bodied,
 * so the language is chosen again on each read. Text read after a UI language switch follows the
 * new language, but a value a caller stored earlier keeps the old one. The document pieces are
 * written as Markdown: headings, bold bullet lines, numbered items and table rows. Where a variant
 * uses an argument, it inserts it as given, without escaping.
 */
using System;

namespace HydroStudio;

/// <summary>
/// 軟體網路連線與資安隱私透明白皮書之介面與文件字串（公部門標案驗收、資安會簽用），依介面語系提供繁中／英／日三語。
/// </summary>
internal static class SecurityWhitepaperText
{
    /// <summary>
    /// Holds the act's name in Chinese. Because it is const, its value is fixed at compile time and
    /// copied into any expression in this class that refers to it.
    /// </summary>
    private const string LawCsmaZh = "資通安全管理法";

    /// <summary>依介面語系回傳 zh/en/ja 三語之一。</summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ---------- 介面（SecurityWhitepaperWindow）與匯出功能之語系字串 ----------

    public static string WindowTitle => P(
        "軟體網路連線與資安隱私透明白皮書（公部門與企業資安採購會簽正式聲明表）",
        "Software Network Connection & Security / Privacy Transparency Whitepaper (formal statement for public-sector and enterprise security procurement sign-off)",
        "ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー（官公庁・企業のセキュリティ調達合議用の正式声明書）");

    /// <summary>
    /// A bare label with no Markdown markup. ModeLineNormal below carries the same mode name as a
    /// bullet line with a bold lead-in, so an edit to the mode name should be made in both.
    /// </summary>
    public static string ModeNormal => P(
        "一般連網租約模式",
        "Standard online lease mode",
        "通常のオンラインリースモード");

    /// <summary>
    /// Wraps the title in each language's book-title marks, 《》 in Chinese and 『』 in Japanese. The
    /// English variant has no marks.
    /// </summary>
    public static string Heading => P(
        "《軟體網路連線與資安隱私透明白皮書》",
        "Software Network Connection & Security / Privacy Transparency Whitepaper",
        "『ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー』");

    /// <summary>
    /// The English variant keeps the act's Chinese name in parentheses, so the statute can be
    /// matched to the Chinese text. The zh and ja variants separate the two claims with a
    /// full-width bar rather than an ASCII pipe.
    /// </summary>
    public static string Subtitle => P(
        "符合我國《資通安全管理法》與機關採購資安查核基準｜工程參數百分之百本機離線運算零上傳",
        "Complies with Taiwan's Cyber Security Management Act (資通安全管理法) and agency procurement security audit criteria | Engineering parameters are processed 100% offline on this computer and never uploaded",
        "台湾の『資通安全管理法』と機関調達のセキュリティ監査基準に準拠｜技術パラメータは 100% 本機でオフライン処理し、アップロードしません");

    /// <summary>
    /// A short caption. Because the getter runs P on each read, a caption read once when a window
    /// is built stays in that language until it is read again.
    /// </summary>
    public static string CloseButton => P("關閉", "Close", "閉じる");

    /// <summary>
    /// The trailing ellipsis follows the usual convention for a button that opens a further dialog.
    /// SaveTitleHtml, FilterHtml and FileNameHtml hold the texts for that save dialog.
    /// </summary>
    public static string ExportHtmlButton => P(
        "匯出一頁式可列印白皮書（.html）…",
        "Export printable one-page whitepaper (.html)…",
        "印刷用 1 ページのホワイトペーパーを出力（.html）…");

    /// <summary>
    /// Paired by name with ExportHtmlButton, in the same way that ExportMarkdownTip pairs with
    /// ExportMarkdownButton.
    /// </summary>
    public static string ExportHtmlTip => P(
        "匯出自包含 A4 一頁式正式排版白皮書網頁，可直接以瀏覽器列印為 PDF 送交資訊室會簽",
        "Exports a self-contained web page laid out as a formal one-page A4 whitepaper; print it to PDF in a browser and send it to the IT office for sign-off",
        "A4 1 ページの正式レイアウトの自己完結型ウェブページを出力します。ブラウザーで PDF に印刷して情報部門の合議に提出できます");

    /// <summary>
    /// The Markdown counterpart of ExportHtmlButton. Its dialog texts are SaveTitleMarkdown,
    /// FilterMarkdown and FileNameMarkdown.
    /// </summary>
    public static string ExportMarkdownButton => P(
        "另存純文字規格聲明表（.md）…",
        "Save plain-text specification statement (.md)…",
        "テキスト版の仕様声明書を保存（.md）…");

    public static string ExportMarkdownTip => P(
        "匯出結構化 Markdown 純文字資安規格聲明檔",
        "Exports a structured Markdown plain-text security specification statement",
        "構造化された Markdown 形式のテキスト版セキュリティ仕様声明書を出力します");

    /// <summary>
    /// Same order as every other member: Chinese, English, Japanese. Swapping two arguments would
    /// show the wrong language without any error.
    /// </summary>
    public static string CopyAllButton => P("複製全文", "Copy all", "全文をコピー");

    /// <summary>
    /// Success message for the copy action. CopyFailed is its failure counterpart.
    /// </summary>
    public static string Copied => P(
        "已複製完整資安透明白皮書內容至剪貼簿。",
        "The full Security Whitepaper text has been copied to the clipboard.",
        "セキュリティホワイトペーパーの全文をクリップボードにコピーしました。");

    /// <summary>
    /// Appends the error text after a language-specific prefix. A null error concatenates as an
    /// empty string, which leaves only the prefix, for example "Copy failed: ".
    /// </summary>
    public static string CopyFailed(string error) => P(
        "複製失敗：" + error,
        "Copy failed: " + error,
        "コピーに失敗しました：" + error);

    /// <summary>
    /// Title for the HTML save dialog. It goes with FilterHtml and FileNameHtml.
    /// </summary>
    public static string SaveTitleHtml => P(
        "匯出一頁式可列印《軟體網路連線與資安隱私透明白皮書》",
        "Export the printable one-page Software Network Connection & Security / Privacy Transparency Whitepaper",
        "印刷用 1 ページの『ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー』を出力");

    /// <summary>
    /// Title for the Markdown save dialog. It goes with FilterMarkdown and FileNameMarkdown.
    /// </summary>
    public static string SaveTitleMarkdown => P(
        "另存《軟體網路連線與資安隱私透明白皮書》文字檔",
        "Save the Software Network Connection & Security / Privacy Transparency Whitepaper as a text file",
        "『ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー』をテキストファイルとして保存");

    /// <summary>
    /// Uses the description|pattern pair form of .NET file dialog filters. There are two pairs, so
    /// filter index 1 is the .html entry and index 2 is all files. Every variant must keep the same
    /// number and order of pairs, or a stored filter index would pick a different file type after a
    /// language switch.
    /// </summary>
    public static string FilterHtml => P(
        "可列印網頁白皮書 (*.html)|*.html|所有檔案 (*.*)|*.*",
        "Printable web whitepaper (*.html)|*.html|All files (*.*)|*.*",
        "印刷用ウェブ版ホワイトペーパー (*.html)|*.html|すべてのファイル (*.*)|*.*");

    /// <summary>
    /// Lists .md first, then .txt, with no all-files entry, so the dialog offers only these two
    /// types. The patterns stay ASCII in every language; only the descriptions are translated.
    /// </summary>
    public static string FilterMarkdown => P(
        "Markdown 規格聲明表 (*.md)|*.md|純文字檔 (*.txt)|*.txt",
        "Markdown specification statement (*.md)|*.md|Plain text file (*.txt)|*.txt",
        "Markdown 仕様声明書 (*.md)|*.md|テキストファイル (*.txt)|*.txt");

    /// <summary>
    /// All three names share the ASCII prefix DalleRen_ and the .html extension. The zh and ja
    /// names also contain non-ASCII characters, so the target file system has to accept them.
    /// </summary>
    public static string FileNameHtml => P(
        "DalleRen_軟體網路連線與資安隱私透明白皮書.html",
        "DalleRen_Security_Privacy_Transparency_Whitepaper.html",
        "DalleRen_セキュリティ・プライバシー透明性ホワイトペーパー.html");

    /// <summary>
    /// Differs from FileNameHtml only in its extension, which matches the first pattern in
    /// FilterMarkdown.
    /// </summary>
    public static string FileNameMarkdown => P(
        "DalleRen_軟體網路連線與資安隱私透明白皮書.md",
        "DalleRen_Security_Privacy_Transparency_Whitepaper.md",
        "DalleRen_セキュリティ・プライバシー透明性ホワイトペーパー.md");

    /// <summary>
    /// Appends the path as given. For example, Exported("C:\out\a.html") in English yields
    /// "Whitepaper exported to: C:\out\a.html". A null path leaves only the prefix.
    /// </summary>
    public static string Exported(string path) => P(
        "已匯出白皮書至：" + path,
        "Whitepaper exported to: " + path,
        "ホワイトペーパーを出力しました：" + path);

    /// <summary>
    /// Built the same way as CopyFailed: a prefix followed by the raw error text, with null adding
    /// nothing.
    /// </summary>
    public static string ExportFailed(string error) => P(
        "匯出失敗：" + error,
        "Export failed: " + error,
        "出力に失敗しました：" + error);

    // ---------- 內嵌文件（HTML／Markdown 共用）版面字串 ----------

    public static string DocTitle => P(
        "DalleRen《軟體網路連線與資安隱私透明白皮書》",
        "DalleRen Software Network Connection & Security / Privacy Transparency Whitepaper",
        "DalleRen『ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー』");

    /// <summary>
    /// Parenthesised in all three languages, so it reads as a qualifier line under DocTitle.
    /// </summary>
    public static string DocSubtitle => P(
        "（公部門標案驗收、水庫管理機關與大型工程顧問公司資訊室資安會簽專用一頁式聲明表）",
        "(One-page statement for acceptance of public-sector tenders and for security sign-off by the IT offices of reservoir management agencies and large engineering consultancies)",
        "（官公庁の入札案件の検収、ダム管理機関や大手建設コンサルタントの情報部門によるセキュリティ合議のための 1 ページ声明書）");

    /// <summary>
    /// Interpolates both arguments as given, shield first and then summary, and a null argument
    /// leaves an empty slot. For example, shield "[S]" and summary "x" in English give "- **Current
    /// connection governance mode on this computer**: [S] enabled (x)".
    /// </summary>
    public static string ModeLineSealed(string shield, string summary) => P(
        $"- **本機目前連線治理模式**：已啟用 {shield}（{summary}）",
        $"- **Current connection governance mode on this computer**: {shield} enabled ({summary})",
        $"- **本機の現在の接続管理モード**：{shield} 有効（{summary}）");

    /// <summary>
    /// The no-argument counterpart of ModeLineSealed. It shares the same bold lead-in, so either
    /// line fills the same bullet slot.
    /// </summary>
    public static string ModeLineNormal => P(
        "- **本機目前連線治理模式**：一般連網租約模式（無背景常駐服務）",
        "- **Current connection governance mode on this computer**: standard online lease mode (no background service)",
        "- **本機の現在の接続管理モード**：通常のオンラインリースモード（常駐サービスなし）");

    /// <summary>
    /// DiagLineOn and DiagLineOff share the lead-in and the stated default. Only the bracketed
    /// current state differs, so the choice between them depends solely on the local diagnostics
    /// setting.
    /// </summary>
    public static string DiagLineOn => P(
        "- **第二層匿名技術診斷預設狀態**：嚴格預設關閉（目前本機狀態：使用者主動開啟）",
        "- **Default state of second-tier anonymous technical diagnostics**: strictly off by default (current state on this computer: turned on by the user)",
        "- **第 2 層の匿名技術診断の既定状態**：既定で厳格に無効（本機の現在の状態：ユーザーが有効化）");

    public static string DiagLineOff => P(
        "- **第二層匿名技術診斷預設狀態**：嚴格預設關閉（目前本機狀態：關閉）",
        "- **Default state of second-tier anonymous technical diagnostics**: strictly off by default (current state on this computer: off)",
        "- **第 2 層の匿名技術診断の既定状態**：既定で厳格に無効（本機の現在の状態：無効）");

    /// <summary>
    /// A level-two Markdown heading. Section1, Section2 and Section3 number their parts with
    /// Chinese ordinals in zh and Arabic numerals in en and ja.
    /// </summary>
    public static string Section1 => P(
        "## 一、四大核心資安與工程機密保護承諾",
        "## 1. Four core commitments on security and engineering confidentiality",
        "## 1. セキュリティと技術機密保護に関する 4 つの基本方針");

    /// <summary>
    /// Commit1 to Commit4 begin with 1. to 4. in every language, forming one Markdown ordered list.
    /// Inserting or removing an item means renumbering the prefixes of the items that follow.
    /// </summary>
    public static string Commit1 => P(
        "1. **工程計算百分之百本機離線執行**：所有水文降雨、二維淹水、邊坡穩定、擋土結構、基樁液化與鋼筋配筋參數及基地座標，全程於本機記憶體運算，絕不上傳任何外部伺服器。",
        "1. **Engineering calculations run 100% offline on this computer**: all parameters for hydrology and rainfall, 2D flooding, slope stability, retaining structures, piles and liquefaction, and reinforcement, as well as site coordinates, are processed entirely in local memory and are never uploaded to any external server.",
        "1. **技術計算は 100% 本機でオフライン実行**：水文・降雨、2 次元氾濫、斜面安定、擁壁構造、杭・液状化、配筋のパラメータおよび敷地座標は、すべて本機のメモリ上で処理し、外部サーバーへ一切アップロードしません。");

    public static string Commit2 => P(
        "2. **零背景常駐監控行程**：系統絕不安裝任何開機常駐背景監控服務（Service / Daemon），絕不掃描機關或事務所區域網路內其他電腦、網路芳鄰、印表機或內部網域名稱伺服器。",
        "2. **No resident background monitoring process**: the system never installs any background monitoring service that starts with the computer (Service / Daemon), and never scans other computers, network neighbourhoods, printers or internal DNS servers on the agency's or firm's local network.",
        "2. **常駐する監視プロセスなし**：起動時に常駐するバックグラウンド監視サービス（Service / Daemon）は一切インストールせず、機関や事務所の LAN 内の他の PC、ネットワーク共有、プリンター、内部 DNS サーバーをスキャンすることもありません。");

    public static string Commit3 => P(
        "3. **嚴禁採集個人與機密識別欄位**：授權與診斷模組嚴禁讀取系統主機名稱、使用者登入帳號、電子郵件通訊錄、剪貼簿內容、專案檔案名稱、資料夾路徑、業主名稱或臺灣二度分帶／經緯度基地座標。",
        "3. **No collection of personal or confidential identifiers**: the license and diagnostics modules are strictly prohibited from reading the system host name, the user's login account, e-mail address books, clipboard contents, project file names, folder paths, client names, or site coordinates in Taiwan TM2 (two-degree zone) or latitude / longitude.",
        "3. **個人情報・機密識別情報の収集禁止**：ライセンスおよび診断モジュールは、システムのホスト名、ユーザーのログインアカウント、メールのアドレス帳、クリップボードの内容、プロジェクトのファイル名、フォルダーのパス、発注者名、台湾 TM2（2 度帯）・緯度経度の敷地座標を読み取ることを厳しく禁止しています。");

    /// <summary>
    /// The bold span around the zero-DNS phrase encloses the same words in each variant. Any edit
    /// must keep both ** markers, or the bold would run on into the following text.
    /// </summary>
    public static string Commit4 => P(
        "4. **一鍵物理級斷網熔斷**：開啟「資安零外連封閉模式」後，單一底層網路總閘門（NetGuard）於全部五類連線函式入口第一行直接硬性攔截返回離線狀態，保證 **零次網域名稱解析（0 DNS）與零外部封包**。",
        "4. **One-click hard network cut-off**: once zero-egress sealed mode is turned on, the single low-level network gate (NetGuard) blocks all five kinds of connection functions at their first line and returns an offline status, guaranteeing **zero DNS lookups (0 DNS) and zero outbound packets**.",
        "4. **ワンクリックでのネットワーク遮断**：「外部通信ゼロの閉域モード」を有効にすると、単一の低レベルネットワーク総ゲート（NetGuard）が 5 種類すべての接続関数の入口の最初の行で遮断してオフライン状態を返し、**名前解決ゼロ（0 DNS）・外部パケットゼロ**を保証します。");

    public static string Section2 => P(
        "## 二、一般連網租約模式之唯一連線網域、協定與欄位白名單明細表",
        "## 2. Domains, protocols and field allow-list for standard online lease mode",
        "## 2. 通常のオンラインリースモードで使用する唯一の接続先ドメイン・プロトコル・送信項目の許可リスト");

    /// <summary>
    /// The header of a five-column Markdown table. Row1 to Row6 each have exactly five cells
    /// between six pipe characters. A literal | added inside a cell would split it into an extra
    /// column.
    /// </summary>
    public static string TableHeader => P(
        "| 通道編號與項目 | 唯一目標網域與連接埠 | 加密與驗章協定 | 觸發時機（絕無背景輪詢） | 傳輸欄位完整白名單 |",
        "| Channel and item | Only target domain and port | Encryption and signature protocol | When it is triggered (never background polling) | Complete allow-list of transmitted fields |",
        "| チャネルと項目 | 唯一の接続先ドメインとポート | 暗号化・署名検証プロトコル | 実行タイミング（バックグラウンドのポーリングなし） | 送信項目の完全な許可リスト |");

    /// <summary>
    /// The backticks make the domain and port a Markdown code span, so the host name shows
    /// verbatim. The row states a 14-day term that renews at startup once 7 or fewer days remain; a
    /// startup with 5 days left falls inside that window.
    /// </summary>
    public static string Row1 => P(
        "| （一）雲端租約啟用與十四天續期 | `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3 ＋ Ed25519 簽章 | 首次啟用，或租約剩餘七日內啟動時順風車展延 | 授權金鑰雜湊、去識別化硬體指紋、裝置公鑰、自訂設備別名（未填為中性尾碼代號）、粗粒度作業系統族系、虛擬機環境旗標與單調世代碼 |",
        "| (1) Cloud lease activation and 14-day renewal | `ls.dalleren.com` (TCP 443) | HTTPS / TLS 1.3 + Ed25519 signature | First activation, or renewal at startup when 7 days or less of the lease remain | License key hash, de-identified hardware fingerprint, device public key, user-defined device alias (a neutral suffix code if left blank), coarse OS family, virtual machine flag and monotonic generation counter |",
        "| （1）クラウドリースの有効化と 14 日間の更新 | `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3 ＋ Ed25519 署名 | 初回の有効化時、またはリース残り 7 日以内の起動時のついで更新 | ライセンスキーのハッシュ、匿名化したハードウェア指紋、デバイス公開鍵、任意のデバイス別名（未入力時は中立的な末尾コード）、大まかな OS 系統、仮想マシンのフラグ、単調世代番号 |");

    /// <summary>
    /// The stated hash length follows from SHA-256: 256 bits at 4 bits per hexadecimal digit gives
    /// 64 characters.
    /// </summary>
    public static string Row2 => P(
        "| （二）正版封存與資料庫核定之時間見證 | `ls.dalleren.com`（TCP 443）`POST /api/v1/timestamp` | HTTPS / TLS 1.3 ＋ Ed25519 簽章 | 使用者執行「正版封存」或「自訂資料庫核定」時各一次（已線上啟用之機器；無法連線或封閉模式時改記本機時間並於封存／核定紀錄載明） | 封存或核定內容之 SHA-256 雜湊（64 字元十六進位）、用途（封存或核定）、授權金鑰與去識別化機器碼；不含專案內容、計算書原文或檔名 |",
        "| (2) Time witness for licensed archiving and database approval | `ls.dalleren.com` (TCP 443) `POST /api/v1/timestamp` | HTTPS / TLS 1.3 + Ed25519 signature | Once each time the user runs “licensed archive” or “custom library approval” (machines activated online only; when offline or in sealed mode, the local time is recorded instead and stated in the archive / approval record) | SHA-256 hash of the archived or approved content (64 hexadecimal characters), purpose (archive or approval), license key and de-identified machine code; no project content, report text or file names |",
        "| （2）正規版アーカイブとデータベース承認の時刻証明 | `ls.dalleren.com`（TCP 443）`POST /api/v1/timestamp` | HTTPS / TLS 1.3 ＋ Ed25519 署名 | ユーザーが「正規版アーカイブ」または「カスタムライブラリの承認」を実行した時に各 1 回（オンライン有効化済みの端末のみ。接続できない場合や閉域モードでは本機の時刻を記録し、アーカイブ・承認記録に明記） | アーカイブまたは承認内容の SHA-256 ハッシュ（16 進 64 文字）、用途（アーカイブまたは承認）、ライセンスキー、匿名化したマシンコード。プロジェクトの内容、計算書の本文、ファイル名は含みません |");

    /// <summary>
    /// Keeps the .hyupd extension in a code span, so it appears verbatim in every language.
    /// </summary>
    public static string Row3 => P(
        "| （三）軟體與資料庫安全更新檢查 | `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3 ＋ RFC 8032 Ed25519 雙公鑰驗章 | 隨租約展延順風車或手動點擊檢查（支援 `.hyupd` 純離線更新包） | 目前主程式版號與加密參考資料庫版次號 |",
        "| (3) Security update check for the software and database | `ls.dalleren.com` (TCP 443) | HTTPS / TLS 1.3 + RFC 8032 Ed25519 dual public-key verification | Together with lease renewal, or when the user clicks check (fully offline `.hyupd` update packages are supported) | Current program version and encrypted reference database version |",
        "| （3）ソフトウェア・データベースのセキュリティ更新確認 | `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3 ＋ RFC 8032 Ed25519 の二重公開鍵による署名検証 | リース更新時のついで、または手動で確認をクリックした時（完全オフラインの `.hyupd` 更新パッケージにも対応） | 現在の本体バージョンと暗号化参照データベースの版 |");

    /// <summary>
    /// Unlike the other rows, this one names no host. Its second cell describes the endpoints in
    /// words.
    /// </summary>
    public static string Row4 => P(
        "| （四）公開水文地質資料查詢器 | 政府開放資料端點（TCP 443） | HTTPS / TLS 1.3 | 技師於精靈介面親手點擊線上查詢時 | 查詢測站代碼或圖磚索引（封閉模式下自動改讀本機離線資料庫） |",
        "| (4) Public hydrology / geology data query | Government open data endpoints (TCP 443) | HTTPS / TLS 1.3 | When the engineer clicks online query in a wizard | Gauge station code or map tile index being queried (in sealed mode the local offline database is read instead) |",
        "| （4）公開水文・地質データの照会 | 政府オープンデータのエンドポイント（TCP 443） | HTTPS / TLS 1.3 | 技師がウィザード画面でオンライン照会を自らクリックした時 | 照会する観測所コードまたはタイルの索引（閉域モードでは本機のオフラインデータベースを自動的に参照） |");

    /// <summary>
    /// The `&lt; 2,000` code span keeps the comparison sign literal in Markdown. Every variant
    /// writes the size with a thousands separator.
    /// </summary>
    public static string Row5 => P(
        "| （五）選擇加入制匿名技術診斷 | `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3（伺服器寫入前立即捨棄來源 IP） | **嚴格預設關閉**；主動勾選後最多每七天啟動合併一次 `< 2,000` 位元組 | 版本與市場代碼、三維場景渲染檔位與影格率區間、上下文遺失復活次數、模組執行次數與錯誤碼（內建本機明文預覽窗可隨時查驗） |",
        "| (5) Opt-in anonymous technical diagnostics | `ls.dalleren.com` (TCP 443) | HTTPS / TLS 1.3 (the server discards the source IP before writing) | **Strictly off by default**; once opted in, at most one combined transmission of `< 2,000` bytes at startup every seven days | Version and market code, 3D scene rendering tier and frame-rate band, context-loss recovery count, module run counts and error codes (can be inspected at any time in the built-in local plain-text preview) |",
        "| （5）オプトイン方式の匿名技術診断 | `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3（サーバーは書き込み前に送信元 IP を破棄） | **既定で厳格に無効**。有効化後も起動時に最大 7 日に 1 回、`< 2,000` バイトをまとめて送信 | バージョンと市場コード、3D シーンの描画レベルとフレームレート帯、コンテキスト喪失からの復帰回数、モジュールの実行回数とエラーコード（内蔵の平文プレビューでいつでも確認可能） |");

    /// <summary>
    /// The longest row, and it still has to stay on one line, because a Markdown table row cannot
    /// contain a line break. That is why each variant runs on without newlines.
    /// </summary>
    public static string Row6 => P(
        "| （六）手動自助服務查詢（故障舊機席次查詢與釋放、同業推薦看板） | 授權伺服器 `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3 | 僅於使用者在授權視窗親手點擊時；封閉模式下隱藏且不連線 | 授權金鑰本體（或授權編號、註冊信箱與一次性驗證碼）；釋放時另含要解除之機器代碼。回應之推薦看板不含受薦方資料。以信箱驗證碼辦理時，先以 `GET /v1/client-config` 查詢官方伺服器是否啟用 Cloudflare Turnstile 人機驗證（不傳送任何授權資料）；已啟用時桌面版不送出驗證碼請求，改以瀏覽器開啟官網 `dalleren.com`「授權帳戶服務 → 自助釋放故障舊機」辦理（該網頁會載入 Cloudflare 之驗證元件 `challenges.cloudflare.com`）；以授權金鑰辦理者不受影響 |",
        "| (6) Manual self-service requests (seat lookup and release of a failed machine, peer referral board) | License server `ls.dalleren.com` (TCP 443) | HTTPS / TLS 1.3 | Only when the user clicks in the license dialog; hidden and not connected in sealed mode | The license key itself (or the license number, registered e-mail and one-time verification code); a release also sends the code of the machine to be released. The referral board response contains no data about referred firms. For the e-mail verification code option, the program first asks the official server with `GET /v1/client-config` whether Cloudflare Turnstile human verification is turned on (no license data is sent); if it is, the program sends no code request and instead opens License account services → Release a failed computer on the website `dalleren.com` in the browser (that web page loads Cloudflare's verification widget from `challenges.cloudflare.com`). Using the license key is not affected |",
        "| （6）手動のセルフサービス照会（故障した旧端末の席の照会・解放、同業紹介ボード） | ライセンスサーバー `ls.dalleren.com`（TCP 443） | HTTPS / TLS 1.3 | ライセンス画面でユーザーが自らクリックしたときのみ。閉域モードでは非表示で接続しない | ライセンスキーそのもの（またはライセンス番号・登録メールアドレス・ワンタイム認証コード）。解放時は解除する端末のコードも送信。紹介ボードの応答に紹介先の情報は含まない。メール認証コードで手続きする場合は、まず `GET /v1/client-config` で公式サーバーが Cloudflare Turnstile による確認を有効にしているかを照会（ライセンス情報は送信しない）。有効な場合は認証コードの要求を送信せず、ブラウザーでウェブサイト `dalleren.com` の「ライセンスアカウントサービス → 故障した旧端末の席を解放」を開いて手続きする（同ページは Cloudflare の確認用部品 `challenges.cloudflare.com` を読み込む）。ライセンスキーでの手続きには影響しない |");

    /// <summary>
    /// The heading for the Route1 to Route4 items, which number themselves 1. to 4. in every
    /// language.
    /// </summary>
    public static string Section3 => P(
        "## 三、政府機關與關鍵基礎設施「資安零外連封閉模式」三種啟用步驟與驗收指引",
        "## 3. Three ways to enable zero-egress sealed mode for government agencies and critical infrastructure, and acceptance guidance",
        "## 3. 官公庁・重要インフラ向け「外部通信ゼロの閉域モード」の 3 つの有効化手順と検収ガイド");

    /// <summary>
    /// These are regular C# strings, so \\ becomes one backslash and \" becomes one quote. The
    /// reader sees %ProgramData%\HydroStudio\security_policy.json and a JSON object with
    /// sealed_mode_locked set to true. The organization value is translated, so the JSON example
    /// differs by language.
    /// </summary>
    public static string Route1 => P(
        "1. **途徑甲（資訊室大量部署全機強制鎖定，最推薦）**：於 `%ProgramData%\\HydroStudio\\security_policy.json`（或主程式目錄旁 `machine_security_policy.json`）寫入 `{\"sealed_mode_locked\": true, \"organization\": \"機關名稱\"}`。一般標準使用者權限無法於介面竄改關閉。",
        "1. **Route A (machine-wide lock deployed by the IT office; recommended)**: write `{\"sealed_mode_locked\": true, \"organization\": \"Agency name\"}` to `%ProgramData%\\HydroStudio\\security_policy.json` (or `machine_security_policy.json` next to the program). Standard users cannot turn it off from the interface.",
        "1. **方法 A（情報部門による一括展開でマシン全体をロック、最も推奨）**：`%ProgramData%\\HydroStudio\\security_policy.json`（または本体フォルダー横の `machine_security_policy.json`）に `{\"sealed_mode_locked\": true, \"organization\": \"機関名\"}` を書き込みます。標準ユーザー権限では画面から解除できません。");

    /// <summary>
    /// Only the zh variant quotes the installer option label verbatim, inside a code span. The en
    /// and ja variants describe it instead.
    /// </summary>
    public static string Route2 => P(
        "2. **途徑乙（安裝精靈直接勾選）**：執行安裝程式時勾選 `【勾選】政府機關與關鍵基礎設施資安封閉安裝（停用一切對外網路連線，專供離線授權環境使用）`。",
        "2. **Route B (check the option in the installer)**: when running the installer, check the sealed-installation option for government agencies and critical infrastructure (the installer is in Traditional Chinese only; it is the single option in the connection-policy group on the Select Additional Tasks page), which disables all outbound network connections and is intended for offline-license environments only.",
        "2. **方法 B（インストーラーで選択）**：インストーラーの実行時に『政府機關與關鍵基礎設施資安封閉安裝』（官公庁・重要インフラ向け閉域インストール。外部ネットワーク接続をすべて無効化し、オフラインライセンス環境専用）を選択します。");

    /// <summary>
    /// The environment variables and the --sealed argument appear as code spans, so their spelling
    /// renders exactly in every language.
    /// </summary>
    public static string Route3 => P(
        "3. **途徑丙（桌面介面開關或環境變數）**：於「關於與授權 → 資安封閉與透明診斷」開啟一鍵鎖定開關，或設定系統環境變數 `HY_SEALED_MODE=1`（相容 `DALLEREN_SEALED=1` 與啟動參數 `--sealed`）。",
        "3. **Route C (desktop switch or environment variable)**: turn on the one-click lock switch in “About & License Management → Sealed mode & transparent diagnostics”, or set the system environment variable `HY_SEALED_MODE=1` (`DALLEREN_SEALED=1` and the startup argument `--sealed` also work).",
        "3. **方法 C（デスクトップのスイッチまたは環境変数）**：「DalleRen について・ライセンス管理 → 閉域モード・透明な診断」でワンクリックのロックスイッチを有効にするか、システム環境変数 `HY_SEALED_MODE=1` を設定します（`DALLEREN_SEALED=1` と起動引数 `--sealed` にも対応）。");

    /// <summary>
    /// The zh variant writes the badge text 〔資安零外連封閉模式〕 itself and ignores shield. The en and ja
    /// variants concatenate shield inside a bold code span, so for those languages the caller's
    /// value is what appears.
    /// </summary>
    public static string Route4(string shield) => P(
        "4. **機關資安官封包監聽實測驗收標準**：確認主視窗標題列右側常駐亮起翠綠色盾牌 **`〔資安零外連封閉模式〕`** 後，搭配匯入本機離線授權檔（`.hykey`），以封包監聽工具（如 Wireshark 或 TCPView）觀測全流程計算與簽證匯出，保證外部網路連線數與網域名稱解析封包數恆為 **0**！",
        "4. **Acceptance test for the agency's security officer using packet capture**: after confirming that the green shield **`" + shield + "`** stays lit on the right of the main window's title bar, import a local offline license file (`.hykey`) and observe the whole calculation and certified export process with a packet capture tool (such as Wireshark or TCPView); the number of outbound connections and DNS packets is guaranteed to remain **0**!",
        "4. **機関のセキュリティ担当者によるパケット監視での検収基準**：メインウィンドウのタイトルバー右側に緑色のシールド **`" + shield + "`** が常時表示されていることを確認したうえで、本機のオフラインライセンスファイル（`.hykey`）を取り込み、パケット監視ツール（Wireshark や TCPView など）で計算から認証出力までの全工程を観測すると、外部接続数と名前解決パケット数は常に **0** です！");

    /// <summary>
    /// BCP 47 language tags. zh-Hant-TW selects Traditional Chinese as used in Taiwan, matching the
    /// zh texts elsewhere in this class.
    /// </summary>
    public static string HtmlLang => P("zh-Hant-TW", "en", "ja");

    /// <summary>
    /// Unlike DocTitle, this has no book-title marks, so it reads as plain title text.
    /// </summary>
    public static string HtmlTitle => P(
        "DalleRen 軟體網路連線與資安隱私透明白皮書",
        "DalleRen Software Network Connection & Security / Privacy Transparency Whitepaper",
        "DalleRen ソフトウェアのネットワーク接続とセキュリティ・プライバシー透明性ホワイトペーパー");

    /// <summary>
    /// As in Subtitle, the English variant keeps the act's Chinese name in parentheses.
    /// </summary>
    public static string HtmlSubtitle => P(
        "公部門《資通安全管理法》採購會簽與離線環境驗收正式規格聲明表",
        "Formal specification statement for public-sector procurement sign-off under the Cyber Security Management Act (資通安全管理法) and acceptance in offline environments",
        "官公庁の『資通安全管理法』に基づく調達合議とオフライン環境での検収のための正式仕様声明書");

    /// <summary>
    /// As in Route4, the zh variant hard-codes the badge text and ignores shield. The en and ja
    /// variants append a word after shield; for example, shield "[Sealed]" in English gives
    /// "[Sealed] supported".
    /// </summary>
    public static string HtmlBadge(string shield) => P(
        "〔資安零外連封閉模式〕支援就緒",
        shield + " supported",
        shield + "対応済み");
}
