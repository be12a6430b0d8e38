/*
 * Manages scratchpad sessions: throwaway projects built from a quick card, from a promoted
 * calculator result or from dropped files. Each entry point asks ScratchpadManager for TOML text,
 * wraps it in a ScratchpadSession and hands it to EnterScratchpadSession, which loads it as the
 * current project and shows the amber banner. _activeScratchpad is the shared state every method
 * checks, and _scratchpadBannerSummaryText is the banner line that gets rewritten. Leaving a
 * session goes through ConfirmExitOrDiscardScratchpad, which can save it as a project, delete its
 * directory or cancel. Files dropped into an open session become TOML `set` edits, applied as a
 * single undo step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace HydroStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The menu is rebuilt on every click, so it reflects which files exist at that moment.
        /// Entries are capped at ToolsPage items after filtering out missing files.
        /// </summary>
        private void OnRecentMenu(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            // 只列「還在磁碟上」的紀錄——專案檔搬走或刪掉後，原本那條會變成點了才報錯的死項目。
            // ToList 先把檢視物化再讀長度。
            var items = LoadRecent().Where(File.Exists).Take(ToolsPage).ToList();
            foreach (var path in items)
            {
                // The header shows the file name followed by its folder in full-width parentheses,
                // so two same-named projects in different folders stay distinguishable. Tag holds
                // the full path that OnOpenRecent reads.
                var item = new MenuItem { Header = Path.GetFileName(path) + "　（" + Path.GetDirectoryName(path) + "）", Tag = path };
                item.Click += OnOpenRecent;
                menu.Items.Add(item);
            }
            // When no recorded file survives the filter, one disabled placeholder item is added so
            // the menu never opens empty.
            if (items.Count == 0) { var none = new MenuItem { Header = ProjectFileText.NoRecentProjects, IsEnabled = false }; menu.Items.Add(none); }
            menu.PlacementTarget = sender as UIElement; menu.IsOpen = true;
        }

        /// <summary>
        /// Uses the same SaveAsInteractive path as the banner's promote button.
        /// </summary>
        private void OnSaveAs(object sender, RoutedEventArgs e)
        {
            SaveAsInteractive();
        }

        // === 歡迎頁「速算試作畫布」入口 ===============

        // 由歡迎頁卡牌／試作頁切換鈕觸發；速算試作畫布是「免建案」入口，但若目前有未另存為正式專案的
        // 作業也會擋一下。
        public void StartScratchpadCard(ScratchpadCardKind kind, bool autoRun = true)
        {
            // 同一張卡牌直接切換也要擋一下，否則上一次的圖還停在螢幕上、跟卡牌對不起來。
            if (!ConfirmExitOrDiscardScratchpad(ProjectFileText.ActionSwitchScratchpadCard)) return;
            // BuildCardToml returns the TOML text and reports the session title and the page to
            // show through out parameters.
            var toml = ScratchpadManager.BuildCardToml(kind, out var title, out var targetPage);
            // A card session is tagged "card" and gets no external file list, because the card
            // supplies all of its data.
            var session = ScratchpadManager.CreateSession(title, toml, "card", null);
            EnterScratchpadSession(session, targetPage, autoRun);
        }

        public void StartBlankTerrainFloodScratchpad()
        {
            // The wrappers rely on autoRun defaulting to true, so the chosen card is computed as
            // soon as it opens.
            StartScratchpadCard(ScratchpadCardKind.BlankTerrainFlood);
        }

        public void StartSingleSlopeScratchpad()
        {
            StartScratchpadCard(ScratchpadCardKind.SingleSlope);
        }

        public void StartSingleRetainingWallScratchpad()
        {
            StartScratchpadCard(ScratchpadCardKind.SingleRetainingWall);
        }

        public void StartSingleCulvertPondScratchpad()
        {
            StartScratchpadCard(ScratchpadCardKind.SingleCulvertPond);
        }

        public void StartDrainagePipeNetworkScratchpad()
        {
            StartScratchpadCard(ScratchpadCardKind.DrainagePipeNetwork);
        }

        // 從「獨立工具」頁把剛跑完的一筆速算**升維**帶進試作畫布——使用者不必先回歡迎頁選卡牌。
        // `values` 是使用者剛才在速算輸入表上實際填的值；為 null 時只帶預設。
        public void OpenToolInScratchpad(string toolId, Dictionary<string, object> values = null)
        {
            // A blank id returns before the confirm prompt, so neither the current scratchpad nor
            // the notice fields are touched.
            if (string.IsNullOrWhiteSpace(toolId)) return;
            if (!ConfirmExitOrDiscardScratchpad(ProjectFileText.ActionToolToScratchpad)) return;
            // 每次升維前歸零，免得沿用上一次升維殘留的通知。
            LastToolExportNotice = null;
            LastToolExportRefused = false;

            try
            {
                // The id is trimmed before lookup. A null values dictionary means defaults only.
                // notExported lists the outputs the builder could not place into the TOML, and it
                // drives the warning below.
                var toml = ScratchpadManager.BuildToolScratchpadToml(toolId.Trim(), values, out var title, out var targetPage, out var notExported);
                var session = ScratchpadManager.CreateSession(title, toml, "tool", null);
                // autoRun is true, so the promoted result is recalculated right away in the
                // scratchpad.
                EnterScratchpadSession(session, targetPage, true);
                // Each UiI18n.Pick call takes the same text in three variants: Chinese, English
                // and Japanese, in that order.
                var msg = UiI18n.Pick(
                    $"⚡ 已將速算工具「{title}」升維轉入免建案試作畫布；可繼續調參或按 Ctrl+S 打包另存為正式專案。",
                    $"⚡ Promoted the quick calculator “{title}” to a scratchpad; keep adjusting or press Ctrl+S to save it as a project.",
                    $"⚡ 計算ツール「{title}」を試作キャンバスに展開しました。引き続き調整するか、Ctrl+S で正式なプロジェクトとして保存できます。");
                // The notice is added to the status text. It also pops up in a dialog, but only
                // when ShouldAskUser, so unattended runs read LastToolExportNotice instead.
                if (notExported.Count > 0)
                {
                    // The list separator is localized as well: an ideographic comma for Chinese
                    // and Japanese, a comma and space for English.
                    var list = string.Join(UiI18n.Pick("、", ", ", "、"), notExported);
                    LastToolExportNotice = UiI18n.Pick($"下列工具輸出未帶入專案，請另行核對：{list}",
                                                       $"The following tool outputs were not carried into the project; check them separately: {list}",
                                                       $"次のツール出力はプロジェクトに反映されていません。別途確認してください：{list}");
                    msg = $"{msg} {LastToolExportNotice}";
                    // 狀態列會被接著來的重算蓋掉，獨立自測讀不到——另留一個可讀欄位。
                    if (ShouldAskUser)
                        UiMessageBox.Show(this, LastToolExportNotice, UiI18n.Pick("未帶入專案之工具輸出", "Tool outputs not carried into the project", "プロジェクトに反映されないツール出力"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The status uses the warning colour when anything was left out, and the success
                // colour otherwise.
                SetStatus(msg, notExported.Count > 0 ? Theme.Warning : Theme.Success);
            }
            catch (ToolExportRefusedException ex)
            {
                // 各工具自己會說明改走哪個編輯器；這裡只負責把那句話顯示到使用者面前。
                LastToolExportNotice = ex.Message;
                // This is the only place that sets the refused flag, so a true value always means
                // the builder threw ToolExportRefusedException.
                LastToolExportRefused = true;
                SetStatus(ex.Message, Theme.Danger);
                if (ShouldAskUser)
                    UiMessageBox.Show(this, ex.Message, UiI18n.Pick("無法帶入專案", "Cannot carry into a project", "プロジェクトに反映できません"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // A generic failure leaves both fields at their reset values (null and false),
                // which distinguishes it from a refusal.
                SetStatus(UiI18n.Pick("工具升維轉入試作畫布失敗：", "Failed to promote the tool to a scratchpad: ",
                                      "試作キャンバスへの展開に失敗しました：") + OsErrorText.Describe(ex), Theme.Danger);
            }
        }

        // 最近一次速算升維時，UI 給使用者看、但**確實沒帶進專案**的輸出。獨立自測會讀這個。
        internal string LastToolExportNotice { get; private set; }
        // **這一次升維真的被拒絕了**——跟 LastToolExportNotice 分開，因為那個欄位兩頭都會填：
        // 必須能把「帶進了」跟「擋掉了」分開斷言。
        internal bool LastToolExportRefused { get; private set; }

        // 把一堆檔案路徑送進試作畫布——拖放與獨立自測共用同一條路徑（同一行為、同一訊息文字）。
        //   - `.toml`：開成既有專案（多個時只開第一個，其餘不動）。
        //   - 已經在試作畫布裡時：DEM／SHP／DXF 直接附加進目前畫布。
        //   - `.tif`/`.tiff`/`.asc` DEM、`.shp`/`.geojson`/`.json` 向量、`.dxf` 底圖：轉出免建案試作畫布。
        //   - `.csv`／`.xyz`：先開一個試作畫布，再把量測點表掛進去。
        //   - 其他副檔名一律回 false。
        public bool OpenDroppedFilesInScratchpad(IEnumerable<string> filePaths)
        {
            // A null sequence means nothing to open. The false result tells the caller the drop
            // was not handled.
            if (filePaths == null) return false;

            // 允許一次多檔（例如同時放 DEM 底圖與場地範圍 SHP）；先去掉空白／不存在／不支援的路徑。
            var existing = filePaths.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f) && ScratchpadManager.IsSupportedDropFile(f))
                                    .Select(f => Path.GetFullPath(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Paths are filtered, made absolute and de-duplicated case-insensitively. For example,
            // "C:\d\DEM.tif" and "c:\d\.\dem.TIF" collapse into one entry. Dropping only a .txt
            // file, or a file that has since been deleted, leaves the list empty.
            if (existing.Count == 0) return false;

            // Only the first surviving path picks the branch. Later paths are attached afterwards
            // in input order, or ignored in the .toml case.
            var selected = existing[0];
            var ext = Path.GetExtension(selected).ToLowerInvariant();

            // A project file opens as-is, and every other path in the batch is ignored.
            if (ext == ".toml")
            {
                if (!ConfirmExitOrDiscardScratchpad(ProjectFileText.ActionOpenDroppedProject)) return false;
                try
                {
                    LoadProject(selected);
                    // RunAsync is not awaited, so true is returned as soon as the run starts.
                    RunAsync();              // 對齊「開舊專案」流程——載入後馬上跑一次，使用者不必再按一次驗算
                    return true;
                }
                catch (Exception ex)
                {
                    // Resets _syncingInputs so a failed load does not leave the flag raised.
                    // DiscardActiveScratchpad raises the same flag around bulk editor updates.
                    _syncingInputs = false;
                    SetStatus(ProjectFileText.OpenDroppedProjectFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
                    return false;
                }
            }

            // 已經在試作畫布裡：地形 DEM／SHP／DXF 直接附加到「當前畫布」；其餘落入下方「另建新畫布」分支。
            if (IsScratchpadMode && _activeScratchpad != null && TryAttachFileToCurrentScratchpad(selected))
            {
                // 連帶也把同批後面的檔案一起附加進去（例如一次拖入 DEM 與 SHP 兩個）。
                foreach (var extra in existing.Skip(1)) TryAttachFileToCurrentScratchpad(extra);
                // The attached files change the external-file count, so the banner summary is
                // refreshed before rerunning.
                UpdateScratchpadBannerSummary();
                RunAsync();
                return true;
            }

            // A scratchpad can still be open here when the attach was declined, for example for
            // .csv, .geojson or .json, or when TryEdit failed. In that case the user is asked
            // before it is replaced by a new one.
            if (!ConfirmExitOrDiscardScratchpad(ProjectFileText.ActionScratchpadFromDrop)) return false;

            try
            {
                ScratchpadSession session;
                // Every branch that reaches EnterScratchpadSession overwrites this through an out
                // parameter. The 2 only satisfies definite assignment.
                int targetPage = 2;
                // This is set for files shown as a background overlay. AddOverlay has to wait
                // until EnterScratchpadSession has loaded the new session.
                bool addOverlayAfterEnter = false;
                if (ext == ".tif" || ext == ".tiff" || ext == ".asc")
                {
                    var toml = ScratchpadManager.BuildRasterDropToml(selected, out var title, out targetPage);
                    // The dropped file is passed to the session as its external file, next to the
                    // generated TOML.
                    session = ScratchpadManager.CreateSession(title, toml, "drop", new[] { selected });
                }
                else if (ext == ".shp" || ext == ".geojson" || ext == ".json")
                {
                    // 向量檔先判幾何型別，再請使用者選用途；自測不彈窗，依幾何型別給預設用途。
                    var sniffVec = ScratchpadManager.SniffVectorFile(selected);
                    // If any of the three test directories is set, the run is unattended and no
                    // dialog opens. Points become TerrainPoints, polylines become PipeNetwork, and
                    // any other geometry kind becomes SiteBoundary.
                    var vecRole = (_uxTestDir != null || _selftestDir != null || _snapshotDir != null)
                        ? (sniffVec.GeometryKind == "point" ? VectorDropRole.TerrainPoints
                           : sniffVec.GeometryKind == "polyline" ? VectorDropRole.PipeNetwork
                           : VectorDropRole.SiteBoundary)
                        : ScratchpadManager.PromptVectorDropRole(this, selected, sniffVec);
                    // A null role means the prompt was cancelled. No session is created and false
                    // is returned.
                    if (vecRole == null) return false;
                    var toml = ScratchpadManager.BuildVectorDropToml(selected, sniffVec, vecRole.Value,
                        out var title, out targetPage);
                    session = ScratchpadManager.CreateSession(title, toml, "drop", new[] { selected });
                    // Only a .shp file gets the overlay. A .geojson or .json file with OverlayOnly
                    // gets just the generated TOML.
                    if (vecRole.Value == VectorDropRole.OverlayOnly && ext == ".shp") addOverlayAfterEnter = true;
                }
                else if (ext == ".csv" || ext == ".xyz")
                {
                    // 量測點表：先開一個通用試作畫布，再依點表內容產出畫布 toml 與標題。
                    session = ScratchpadManager.CreateSession(ProjectFileText.ReadingPointsScratchpadTitle,
                        "[project]\nname = \"試作\"\n", "drop", new[] { selected });
                    // A minimal TOML opens the session first because BuildTabularDropToml needs
                    // session.PadDirectory. Its TOML and title then replace the initial ones
                    // through UpdateSessionToml.
                    var toml = ScratchpadManager.BuildTabularDropToml(selected, session.PadDirectory, out var title, out targetPage, out var tabularKind);
                    session.Title = title;
                    ScratchpadManager.UpdateSessionToml(session, toml, new[] { selected });
                }
                else if (ext == ".dxf")
                {
                    // DXF：開一張空白地形淹水畫布，進場後再當底圖掛上。
                    var toml = ScratchpadManager.BuildCardToml(ScratchpadCardKind.BlankTerrainFlood, out _, out targetPage);
                    session = ScratchpadManager.CreateSession(ProjectFileText.CadOverlayScratchpadTitle(Path.GetFileName(selected)),
                        toml, "drop", new[] { selected });
                    addOverlayAfterEnter = true;
                }
                else
                {
                    return false;
                }

                // autoRun is false so the overlay and the remaining batch files are in place
                // before the single RunAsync below.
                EnterScratchpadSession(session, targetPage, autoRun: false);

                // An overlay failure is swallowed on purpose: the session is already open, and the
                // user can attach the overlay again by hand.
                if (addOverlayAfterEnter)
                {
                    // 底圖掛不上不該讓**整個**拖入失敗（畫布已經開好）——使用者後面還是能手動掛底圖。
                    try { AddOverlay(selected); } catch { /* 讀不動時畫布仍能開、使用者後面再掛 */ }
                }

                // 把同批後面的檔案也一起處理，免得使用者再拖第二次。
                foreach (var extra in existing.Skip(1)) TryAttachFileToCurrentScratchpad(extra);
                // Runs after the extra attachments so the count includes them.
                UpdateScratchpadBannerSummary();

                RunAsync();
                // session.Title is read here because the tabular branch replaced it after
                // creation.
                SetStatus(ProjectFileText.ScratchpadOpenedFromDrop(session.Title), Theme.Success);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from building or entering the session ends up here. By then the
                // previous scratchpad may already have been cleaned up by the confirm step.
                SetStatus(ProjectFileText.DropOpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
                return false;
            }
        }

        // 目前已經在試作畫布**內**時，就地附加地形來源／向量圖層／底圖：把對應的 `set` 操作寫進目前畫布 toml。
        // 接受 `.tif`／`.tiff`／`.asc`（DEM）、`.shp`（互動選用途）與 `.dxf`（底圖）；
        // 其他副檔名回 false，讓 caller 照舊開新畫布。
        private bool TryAttachFileToCurrentScratchpad(string fullPath)
        {
            // Without an active session there is no TOML to edit, so the caller goes on to open a
            // new scratchpad.
            if (_activeScratchpad == null) return false;
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();

            // Each op is a JSON object of op, path and value. Only `set` ops with the file's
            // absolute path are produced, and TryEdit applies them below.
            JsonArray ops = new JsonArray();
            // `.tif` 給 `terrain.dem_tif`、`.asc` 給 `terrain.dem_asc`。
            if (ext == ".tif" || ext == ".tiff")
            {
                ops.Add(new JsonObject
                {
                    ["op"] = "set",
                    ["path"] = "terrain.dem_tif",
                    ["value"] = fullPath
                });
            }
            else if (ext == ".asc")
            {
                ops.Add(new JsonObject
                {
                    ["op"] = "set",
                    ["path"] = "terrain.dem_asc",
                    ["value"] = fullPath
                });
            }
            else if (ext == ".shp")
            {
                // `.shp` 先互動詢問用途；幾何型別用來推薦預設。自測不彈窗，給場地範圍作預設。
                var sniff = ScratchpadManager.SniffVectorFile(fullPath);
                // Unlike the drop flow, an unattended attach always defaults to SiteBoundary
                // whatever the geometry.
                var role = (_uxTestDir != null || _selftestDir != null || _snapshotDir != null)
                    ? VectorDropRole.SiteBoundary
                    : ScratchpadManager.PromptVectorDropRole(this, fullPath, sniff);
                if (role == null) return true;   // 使用者取消用途詢問：視為已處理，勿落到 caller 的「開新試作畫布」分支
                // Each model role writes exactly one TOML key. The overlay-only case leaves the
                // method early without editing the text.
                switch (role.Value)
                {
                    case VectorDropRole.SiteBoundary:
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = "flood2d.site_shp", ["value"] = fullPath });
                        break;
                    case VectorDropRole.Buildings:
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = "flood2d.buildings.shp", ["value"] = fullPath });
                        break;
                    case VectorDropRole.TerrainPoints:
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = "terrain.points_shp", ["value"] = fullPath });
                        break;
                    case VectorDropRole.PipeNetwork:
                        // 點圖層當管網節點、其餘當管線。
                        ops.Add(new JsonObject { ["op"] = "set", ["path"] = sniff.GeometryKind == "point" ? "flood2d.network.import.nodes_shp" : "flood2d.network.import.links_shp", ["value"] = fullPath });
                        break;
                    // This covers OverlayOnly and any other role not listed. No model key is
                    // written, but the unchanged working text is stored again with the new file,
                    // so the session still records it.
                    default:
                        // 其餘用途只當底圖顯示，不寫進模型欄位。
                        try { AddOverlay(fullPath); }
                        catch { /* 讀不動時試作仍可進 */ }
                        ScratchpadManager.UpdateSessionToml(_activeScratchpad!, WorkingText(), new[] { fullPath });
                        ShowPage(2);
                        return true;
                }
            }
            else if (ext == ".dxf")
            {
                // DXF 以**附加覆蓋物**當底圖。
                try { AddOverlay(fullPath); }
                catch { /* 讀不動時試作仍可進 */ }
                // The DXF is only drawn as an overlay. The session is updated with the current
                // text so it tracks the file, and true is returned even if AddOverlay threw.
                ScratchpadManager.UpdateSessionToml(_activeScratchpad!, WorkingText(), new[] { fullPath });
                ShowPage(2);
                return true;
            }
            else
            {
                return false;
            }

            // If TryEdit rejects the ops, errMsg is dropped and false is returned. The drop flow
            // then treats the file as unattachable and offers a new scratchpad.
            if (ops.Count > 0 && TryEdit(WorkingText(), ops, out var next, out var errMsg))
            {
                // BatchEdit groups the change into one undo entry labelled with the file name.
                // _savedText is set to the same text as the editor, so the attached result becomes
                // the saved baseline.
                using (BatchEdit(UndoText.AttachScratchpadData(Path.GetFileName(fullPath))))
                {
                    _ops.Clear();
                    Editor.Text = next;
                    _savedText = next;
                    RebuildParams(null);
                }
                // The session copy of the TOML gets the same edited text, so it matches the
                // editor.
                ScratchpadManager.UpdateSessionToml(_activeScratchpad!, next, new[] { fullPath });
                ShowPage(2);   // 地形頁：使用者拖的 DEM／SHP 馬上看得到
                SetStatus(ProjectFileText.FileAttached(Path.GetFileName(fullPath)), Theme.Success);
                return true;
            }
            return false;
        }

        // 把一份速算試作畫布工作階段送進畫面；`targetPage` 為負值時
        // 表示保留進場前目前所在的分頁不動。
        internal void EnterScratchpadSession(ScratchpadSession session, int targetPage, bool autoRun)
        {
            // This must run before the assignment below because it reads the outgoing session. A
            // directory shared with the incoming session is not deleted.
            CleanupPreviousScratchpadIfDifferent(session.PadDirectory);
            _activeScratchpad = session;

            // _activeScratchpad is already the new session during LoadProject, so anything that
            // reads it while loading sees the new session.
            LoadProject(session.ScratchTomlPath);
            // The scratch TOML becomes the template source. DiscardActiveScratchpad clears it
            // again.
            _templateSource = session.ScratchTomlPath;

            // The ⚡ prefix sets the scratchpad apart from a user's own project name.
            ProjectName.Text = "⚡ " + session.Title;   // 標誌：別跟「使用者自己的專案名」撞
            SetProjectPathLabel(() => ProjectFileText.ScratchpadPathLabel);
            Title = FormatBrandWindowTitle(false);

            // A new banner is built for every session and placed before the summary update, which
            // needs the TextBlock created inside it.
            SetScratchpadBanner(BuildScratchpadBannerElement());
            UpdateScratchpadBannerSummary();

            // A negative targetPage keeps whichever page was showing.
            if (targetPage >= 0) ShowPage(targetPage);
            if (autoRun) RunAsync();
        }

        // 開啟專案／最近專案不會經 `EnterScratchpadSession`——
        // 若目前正開著某份試作畫布時載入了另一份 TOML，就把這份試作畫布收掉並刪除其暫存目錄。
        internal void SyncScratchpadStateWithLoadedProject()
        {
            if (_activeScratchpad == null) return;
            // Both paths are made absolute and compared case-insensitively, so reopening the same
            // scratch TOML keeps the session alive.
            if (_projectPath != null &&
                string.Equals(Path.GetFullPath(_projectPath),
                              Path.GetFullPath(_activeScratchpad.ScratchTomlPath),
                              StringComparison.OrdinalIgnoreCase))
                return;   // 仍在打開同一份路徑

            // The directory is read before the field is cleared because it is deleted last, after
            // the banner is gone.
            var oldDir = _activeScratchpad.PadDirectory;
            _activeScratchpad = null;
            _scratchpadBannerSummaryText = null;
            SetScratchpadBanner(null);
            ScratchpadManager.DeleteSessionDirectory(oldDir);
        }

        /// <summary>
        /// A null nextPadDir always deletes the old directory. A matching directory is kept because
        /// the incoming session reuses it.
        /// </summary>
        private void CleanupPreviousScratchpadIfDifferent(string nextPadDir)
        {
            if (_activeScratchpad == null) return;
            var oldDir = _activeScratchpad.PadDirectory;
            _activeScratchpad = null;
            _scratchpadBannerSummaryText = null;
            SetScratchpadBanner(null);
            if (nextPadDir == null || !SameDir(oldDir, nextPadDir)) ScratchpadManager.DeleteSessionDirectory(oldDir);
        }

        // 試作畫布需要先丟棄時使用（它不是已另存的正式專案，與 ConfirmDiscard 的「已改動」語意相異）。
        private bool ConfirmExitOrDiscardScratchpad(string actionName)
        {
            // With no scratchpad open, this falls back to the normal unsaved-changes prompt.
            if (!IsScratchpadMode || _activeScratchpad == null) return ConfirmDiscard(actionName);
            if (!ShouldAskUser) { CleanupPreviousScratchpadIfDifferent(null); return true; }   // 無人值守自測不彈窗
            if (!HasPendingChanges) { CleanupPreviousScratchpadIfDifferent(null); return true; }   // 沒動過就不必問

            var r = UiMessageBox.Show(this, ProjectFileText.ConfirmLeaveScratchpad(_activeScratchpad.Title, actionName),
                                      ProjectFileText.ConfirmLeaveScratchpadCaption,
                                      MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel aborts the action. Yes returns the Save As result, so a cancelled save also
            // aborts, and the session is not cleaned up on this path. No deletes the session
            // directory and the autosave.
            if (r == MessageBoxResult.Cancel) return false;
            if (r == MessageBoxResult.Yes) return PromoteScratchpadToProjectInteractive();
            CleanupPreviousScratchpadIfDifferent(null);
            ClearAutosave();   // 使用者明言「不要」就也把自動存檔收拾掉
            return true;
        }

        // 目前沒有正在編的試作畫布時是靜默 no-op（給獨立自測的直接呼叫者用，而不只是橫幅按鈕）。
        public void DiscardActiveScratchpad(bool confirmWithUser = true)
        {
            // Returns quietly when nothing is open, so direct test calls need no guard.
            if (_activeScratchpad == null) return;
            if (confirmWithUser && ShouldAskUser)
            {
                var yes = UiMessageBox.Show(this, ProjectFileText.ConfirmDiscardScratchpad(_activeScratchpad.Title),
                                            ProjectFileText.ConfirmDiscardScratchpadCaption,
                                            MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes, including closing the dialog, leaves the session
                // untouched.
                if (yes != MessageBoxResult.Yes) return;
            }

            // The session is detached and its directory deleted before the editor is reset, so
            // later code sees no active scratchpad.
            var dir = _activeScratchpad.PadDirectory;
            _activeScratchpad = null;
            _scratchpadBannerSummaryText = null;
            _templateSource = null;
            SetScratchpadBanner(null);
            ScratchpadManager.DeleteSessionDirectory(dir);
            ClearAutosave();   // 試作丟棄就收拾掉自動存檔，免得下一次開啟還在問「有未找回的工作進度」

            // The flag stays raised for the whole bulk reset. finally lowers it even if a step
            // throws.
            _syncingInputs = true;
            try
            {
                _ops.Clear();
                _allParams.Clear();
                _paramRows.Clear();
                ClearResults();
                _projectPath = null;
                _savedText = "";
                Editor.Text = "";
                SetProjectNameLabel(() => ProjectFileText.NoProjectOpenName);
                ProjectPath.Text = "";
                RebuildParams(null);
                RefreshEditorOutline();
            }
            finally { _syncingInputs = false; }
            // Undo history is reset after the text is cleared, so undo cannot bring back the
            // discarded scratchpad.
            ResetUndo();

            // The welcome card and page 0 return, which is the state with no project open.
            WelcomeCard.Visibility = Visibility.Visible;
            ShowPage(0);
            RefreshWorkspace();
            SetStatus(ProjectFileText.ScratchpadDiscarded, Theme.Muted);
        }

        /// <summary>
        /// The colours are picked from DarkTheme when the banner is built. A banner that already
        /// exists keeps its colours until the next session builds a new one.
        /// </summary>
        private UIElement BuildScratchpadBannerElement()
        {
            var dark = DarkTheme;
            var bg = new SolidColorBrush(dark ? Color.FromRgb(0x3B, 0x28, 0x0C) : Color.FromRgb(0xFF, 0xF8, 0xE1));
            var accent = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            var titleColor = new SolidColorBrush(dark ? Color.FromRgb(0xFD, 0xE6, 0x8A) : Color.FromRgb(0x92, 0x40, 0x0E));
            var summaryColor = new SolidColorBrush(dark ? Color.FromRgb(0xFC, 0xD3, 0x4D) : Color.FromRgb(0xB4, 0x53, 0x09));

            var border = new Border
            {
                Background = bg,
                BorderBrush = accent,
                BorderThickness = new Thickness(4, 0, 0, 1),
                Padding = new Thickness(14, 8, 16, 8),
            };

            // The buttons are docked right and added first, so with LastChildFill the text stack
            // takes the remaining width.
            var grid = new DockPanel { LastChildFill = true };

            var buttons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Right);

            var switchBtn = new Button { Content = ScratchpadText.SwitchCardButton, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4), ToolTip = ScratchpadText.SwitchCardTip };
            switchBtn.Click += OnOpenScratchpadCardMenu;

            var attachBtn = new Button { Content = ScratchpadText.AttachDataButton, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4), ToolTip = ScratchpadText.AttachDataTip };
            attachBtn.Click += OnBrowseDropFilesForScratchpad;

            var discardBtn = new Button { Content = ScratchpadText.DiscardDraftButton, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4), ToolTip = ScratchpadText.DiscardDraftTip };
            // Goes through the confirmation dialog, because confirmWithUser defaults to true.
            discardBtn.Click += (_, _) => DiscardActiveScratchpad();

            var promoteBtn = new Button
            {
                Content = ScratchpadText.PromoteButton,
                Padding = new Thickness(14, 5, 14, 5),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xB4, 0x53, 0x09)),
                Cursor = Cursors.Hand,
                ToolTip = ScratchpadText.PromoteTip,
            };
            // The save result is not used here. A cancelled Save As simply leaves the scratchpad
            // open.
            promoteBtn.Click += (_, _) => PromoteScratchpadToProjectInteractive();

            buttons.Children.Add(switchBtn);
            buttons.Children.Add(attachBtn);
            buttons.Children.Add(discardBtn);
            buttons.Children.Add(promoteBtn);
            grid.Children.Add(buttons);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var firstRow = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            firstRow.Children.Add(new TextBlock
            {
                Text = ScratchpadText.BannerTitle,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = titleColor,
                Margin = new Thickness(0, 0, 10, 0),
            });
            // This is kept in a field so UpdateScratchpadBannerSummary can rewrite it. It starts
            // empty and is filled right after EnterScratchpadSession installs the banner.
            _scratchpadBannerSummaryText = new TextBlock { Text = "", FontSize = 12, Foreground = summaryColor, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            firstRow.Children.Add(_scratchpadBannerSummaryText);
            textStack.Children.Add(firstRow);

            grid.Children.Add(textStack);

            border.Child = grid;
            return border;
        }

        // 橫幅摘要：畫布標題與目前磁碟上還存在的外部檔案數。
        internal void UpdateScratchpadBannerSummary()
        {
            // Returns early when no banner or session exists, so it can be called after any drop
            // or attach.
            if (_scratchpadBannerSummaryText == null || _activeScratchpad == null) return;
            // Adds the rooted references found in the TOML to the session's tracked files, removes
            // duplicates by case-insensitive path and counts only files still on disk. For
            // example, dem.tif in the TOML, DEM.TIF tracked and a deleted site.shp count as 1.
            var n = ScratchpadRootedExternalRefs()
                .Select(r => r.Path).Concat(_activeScratchpad.TrackedExternalFiles)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count(File.Exists);
            _scratchpadBannerSummaryText.Text = ScratchpadText.BannerSummary(_activeScratchpad.Title, n);
        }

        internal void OnOpenScratchpadCardMenu(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            foreach (var card in ScratchpadManager.QuickCards)
            {
                var item = new MenuItem { Header = card.Title + "　—　" + card.Subtitle, ToolTip = card.BadgeText };
                // The local copy gives each click handler its own card's kind.
                var kind = card.Kind;
                // StartScratchpadCard asks before leaving the current scratchpad, then opens and
                // runs the chosen card.
                item.Click += (_, _) => StartScratchpadCard(kind);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var fromDisk = new MenuItem { Header = ScratchpadText.BrowseFromFileMenu };
            // Browsing from disk ends in the same handler as the banner's attach button.
            fromDisk.Click += OnBrowseDropFilesForScratchpad;
            menu.Items.Add(fromDisk);
            menu.PlacementTarget = sender as UIElement;
            menu.IsOpen = true;
        }

        private void OnBrowseDropFilesForScratchpad(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = ScratchpadText.BrowseDialogTitle,
                Filter = ScratchpadText.BrowseDialogFilter,
                Multiselect = true,
            };
            // Only an explicit true with at least one file continues. All selected files take the
            // drop path, which attaches them when possible, and its result is ignored.
            if (UiFileDialogs.Show(dlg, this) == true && dlg.FileNames.Length > 0)
            {
                OpenDroppedFilesInScratchpad(dlg.FileNames);
            }
        }

        // 與橫幅「進入正式專案」按鈕同一條 `SaveAsInteractive` 路徑。
        public bool PromoteScratchpadToProjectInteractive() => SaveAsInteractive();

        // 自測用的進入口：目標路徑直接給定、不彈對話框，以複製方式另存為正式專案。
        public bool PromoteScratchpadToProject(string targetTomlPath) => SaveAsTo(targetTomlPath, Relocate.Copy);
    }
}
