/*
 * Builds a searchable help window in code. The header holds a search box, the footer holds a close
 * button, and the body has a topic list on the left and a rich document on the right. Eight topics
 * are assembled once by BuildTopics when the window is constructed. Each topic carries localized
 * codes, workflow steps, review notes and shortcut pairs. The list selection drives everything: a
 * selection change records CurrentTopicKey and rebuilds the FlowDocument from that topic. The
 * search box only rebuilds the list and reselects, so the document is refreshed through that same
 * selection event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;

namespace HydroStudio
{
    /// <summary>脈絡敏感說明（Esc／CancelButton）：可依關鍵字搜尋、列出所有工程主題，並直接標示目前所在頁面的章節。</summary>
    public sealed class ContextHelpDialog : Window
    {
        /// <summary>
        /// Key of the topic now shown. OnTopicSelected overwrites it on every selection, and the
        /// selection made at the end of the constructor sets it before the window appears. Callers
        /// can read it from outside. ApplyTopicFilter passes it back into PopulateTopicList, so a
        /// rebuilt list reselects the same topic whenever that topic is still among the results.
        /// </summary>
        public string CurrentTopicKey { get; private set; } = "";
        /// <summary>
        /// Full topic set, built once per dialog and never changed afterwards. Filtering starts
        /// from it and falls back to it, and its order is the order in which topics appear in the
        /// list.
        /// </summary>
        private readonly List<HelpTopic> _allTopics;
        /// <summary>
        /// Holds one ListBoxItem per listed topic, each tagged with its HelpTopic. Its selection
        /// alone decides which document is displayed.
        /// </summary>
        private readonly ListBox _topicList;
        /// <summary>
        /// Free-text query; every change re-filters the topic list.
        /// </summary>
        private readonly TextBox _searchBox;
        /// <summary>
        /// Shows one generated FlowDocument at a time; each selection replaces it.
        /// </summary>
        private readonly FlowDocumentScrollViewer _docViewer;

        /// <summary>
        /// Short wrapper that keeps the topic table compact. Each call resolves at once to a single
        /// string, so stored topic text stays in whichever language UiI18n.Pick returned while the
        /// table was being built.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>
        /// initialTopicKey is compared ordinally and case-sensitively against HelpTopic.Key. An
        /// unknown, empty or null key is not an error; the dialog then opens on the first topic in
        /// the list.
        /// </summary>
        public ContextHelpDialog(string initialTopicKey)
        {
            // Window title localized the same way as every other label in this dialog.
            Title = UiI18n.Pick("HyGeoWorks 脈絡工程說明與法規審查指引（F1）", "HyGeoWorks Context Engineering Help & Code Guide (F1)", "HyGeoWorks 技術基準・操作ヘルプガイド (F1)");
            Width = 960;
            Height = 660;
            MinWidth = 760;
            MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Colours, the UI font and the button, caption and card styles are looked up by key in
            // application-wide resources, so the dialog follows the app's theme and needs
            // Application.Current while it is being constructed.
            Background = (Brush)Application.Current.Resources["Bg"];
            Foreground = (Brush)Application.Current.Resources["Ink"];
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"];

            // Topics are built before any control is created because the final PopulateTopicList
            // call in this constructor reads this list.
            _allTopics = BuildTopics();

            // Header and footer are docked to the top and bottom. The content grid is added last
            // and, as the last child of a DockPanel, fills the space between them.
            var root = new DockPanel();

            // ━━ 頂部標題列與搜尋列 ━━
            var header = new Border
            {
                Background = (Brush)Application.Current.Resources["Primary"],
                Padding = new Thickness(18, 12, 18, 12)
            };
            // Inner dock panel: the search controls dock right and the title block fills whatever
            // width is left.
            var headerInner = new DockPanel();
            
            var searchPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Docked right and added before the title block, so the title gets the leftover width
            // and wraps instead of pushing the search box out of view.
            DockPanel.SetDock(searchPanel, System.Windows.Controls.Dock.Right);
            // Fixed 230-pixel width. The tooltip lists what the filter searches.
            _searchBox = new TextBox
            {
                Width = 230,
                Padding = new Thickness(8, 5, 8, 5),
                ToolTip = UiI18n.Pick("搜尋法規名稱、模組、退件重點或快捷鍵", "Search codes, modules, review notes or shortcuts", "基準・機能・照査注意点・ショートカットを検索")
            };
            // Every keystroke re-filters and rebuilds the list. Subscribing before _topicList
            // exists causes no problem, because nothing in the constructor changes the text, so
            // the handler can only run once the window is shown.
            _searchBox.TextChanged += (_, _) => ApplyTopicFilter();
            searchPanel.Children.Add(new TextBlock { Text = UiI18n.Pick("🔍 搜尋說明：", "🔍 Search: ", "🔍 検索："), Foreground = Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            searchPanel.Children.Add(_searchBox);

            // Added first so that its right dock takes effect before the fill child.
            headerInner.Children.Add(searchPanel);

            var titleSp = new StackPanel();
            titleSp.Children.Add(new TextBlock
            {
                Text = UiI18n.Pick("脈絡敏感工程說明與送審避坑指南", "Context-Sensitive Engineering & Code Review Guide", "モジュール別技術基準・審査チェックガイド"),
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            });
            // Subtitle wraps within the leftover width; the 12-pixel right margin keeps it clear
            // of the search field.
            titleSp.Children.Add(new TextBlock
            {
                Text = UiI18n.Pick("已依您目前所在的視圖或建模步驟自動定位主題；涵蓋適用法規條文、建模步驟、常見審查退件注意事項與快捷鍵。", "Automatically focused on your active view/step: design code articles, modeling steps, review pitfalls & shortcuts.", "現在の作業画面に対応する設計基準条文・入力手順・審査指摘事項・ショートカットを表示しています。"),
                Foreground = new SolidColorBrush(Color.FromRgb(195, 215, 233)),
                FontSize = 12,
                Margin = new Thickness(0, 3, 12, 0),
                TextWrapping = TextWrapping.Wrap
            });
            // Last child of headerInner, so it fills the space left of the search panel.
            headerInner.Children.Add(titleSp);
            header.Child = headerInner;
            // Docking is set before the header is added to root, and the header is added before
            // the footer and the grid.
            DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);

            // ━━ 底部操作列 ━━
            var footer = new Border
            {
                Background = (Brush)Application.Current.Resources["Surface"],
                BorderBrush = (Brush)Application.Current.Resources["Line"],
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 10, 16, 10)
            };
            var footInner = new DockPanel();
            // IsCancel and IsDefault are both set, so both Esc and Enter trigger this button. Its
            // Click handler closes the window.
            var closeBtn = new Button
            {
                Content = UiI18n.Pick("關閉說明 (Esc)", "Close (Esc)", "閉じる (Esc)"),
                Style = (Style)Application.Current.Resources["PrimaryButton"],
                IsCancel = true,
                IsDefault = true,
                Padding = new Thickness(18, 6, 18, 6)
            };
            closeBtn.Click += (_, _) => Close();
            // Docked right inside the footer, leaving the tip text to fill the rest.
            DockPanel.SetDock(closeBtn, System.Windows.Controls.Dock.Right);
            footInner.Children.Add(closeBtn);
            // Added after the docked button, so this tip fills the width to the button's left.
            footInner.Children.Add(new TextBlock
            {
                Text = UiI18n.Pick("提示：在主視窗任何頁面隨時按下 F1，皆會直接跳轉至該頁對應之工程說明章節。", "Tip: Press F1 on any page in the main window to jump directly to its engineering guide.", "ヒント：メイン画面のどのページからでも F1 キーで該当モジュールの解説を直接開けます。"),
                Style = (Style)Application.Current.Resources["Caption"],
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            footer.Child = footInner;
            // The footer must be added to root before the grid. A DockPanel lays out children in
            // the order they were added, and only the last child fills the space that remains.
            DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(footer);

            // ━━ 中央內容區 ━━
            var grid = new Grid { Margin = new Thickness(12) };
            // Three columns: a fixed 255-pixel topic list, a 10-pixel empty gutter, and a star
            // column that gives the document all remaining width. Only columns 0 and 2 receive
            // children.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(255) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // 左側目錄
            var listCard = new Border
            {
                Style = (Style)Application.Current.Resources["Card"],
                Margin = new Thickness(0),
                Padding = new Thickness(6)
            };
            // Border and background removed so the list blends into the card that holds it.
            _topicList = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent
            };
            // Raised by user clicks and also by the selection changes PopulateTopicList makes in
            // code, which is how the document is refreshed after every list rebuild.
            _topicList.SelectionChanged += OnTopicSelected;
            listCard.Child = _topicList;
            Grid.SetColumn(listCard, 0);
            grid.Children.Add(listCard);

            // 右側文件閱讀區
            var docCard = new Border
            {
                Style = (Style)Application.Current.Resources["Card"],
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                Background = Brushes.White
            };
            // Reader toolbar hidden. The vertical scroll bar appears only when the document is
            // taller than the pane.
            _docViewer = new FlowDocumentScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsToolBarVisible = false
            };
            docCard.Child = _docViewer;
            // The document card goes in column 2, skipping the gutter column.
            Grid.SetColumn(docCard, 2);
            grid.Children.Add(docCard);

            // Added last, so the grid fills the area between the header and the footer.
            root.Children.Add(grid);
            Content = root;

            // Must stay after _docViewer is assigned. Setting SelectedIndex inside this call
            // raises SelectionChanged, and OnTopicSelected writes to _docViewer right away.
            PopulateTopicList(_allTopics, initialTopicKey);
        }

        /// <summary>
        /// Titles are stored in all three languages and picked on each call. All other topic text
        /// was already resolved to one language in BuildTopics.
        /// </summary>
        private static string TopicTitle(HelpTopic t) => UiI18n.Pick(t.TitleZh, t.TitleEn, t.TitleJa);

        /// <summary>
        /// Rebuilds the topic list from the search text while trying to keep CurrentTopicKey
        /// selected. A query that matches nothing never empties the list; the full set is shown
        /// instead, so a topic and its document stay on screen.
        /// </summary>
        private void ApplyTopicFilter()
        {
            // The null guard and Trim make whitespace-only input count as empty, which restores
            // the full list.
            string q = (_searchBox.Text ?? "").Trim();
            // An empty query skips matching entirely and reselects the current topic in the full
            // list.
            if (q.Length == 0)
            {
                PopulateTopicList(_allTopics, CurrentTopicKey);
                return;
            }

            // A topic matches when the query occurs, ignoring case, in any of the three titles,
            // the badge, any bullet of the three sections, or either side of any shortcut pair.
            // All three title languages are searched whatever the UI language is. For example,
            // typing "f1" matches the literal "F1" shortcut key stored in workflow_overview and in
            // toml_editor.
            var filtered = _allTopics.Where(t =>
                t.TitleZh.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                t.TitleEn.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                t.TitleJa.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                t.CategoryBadge.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                t.Regulations.Any(r => r.Contains(q, System.StringComparison.OrdinalIgnoreCase)) ||
                t.InputSteps.Any(s => s.Contains(q, System.StringComparison.OrdinalIgnoreCase)) ||
                t.ReviewPitfalls.Any(p => p.Contains(q, System.StringComparison.OrdinalIgnoreCase)) ||
                t.Shortcuts.Any(k => k.Key.Contains(q, System.StringComparison.OrdinalIgnoreCase) || k.Desc.Contains(q, System.StringComparison.OrdinalIgnoreCase)));

            // Materialized once, so the count check and the list passed on do not run the Where
            // query again.
            var topics = filtered.ToList();
            // When nothing matches, the full list comes back rather than an empty one. If
            // CurrentTopicKey is not in the list shown, the first listed topic is selected and
            // becomes the new current key. Clearing the search afterwards then returns to that
            // topic, not to the one shown before the search.
            PopulateTopicList(topics.Count > 0 ? topics : _allTopics, CurrentTopicKey);
        }

        /// <summary>
        /// Clears and refills the ListBox, then selects preferredKey or falls back to index 0. The
        /// selection change is what rebuilds the document, so callers never set the document
        /// themselves.
        /// </summary>
        private void PopulateTopicList(List<HelpTopic> topics, string preferredKey)
        {
            // Clearing removes the current selection and raises SelectionChanged with no selected
            // item. OnTopicSelected returns early in that case, so the old document stays visible
            // until the new selection below.
            _topicList.Items.Clear();
            // Stays at 0, the first topic, when preferredKey is null, empty or not present in
            // topics.
            int selectedIdx = 0;
            for (int i = 0; i < topics.Count; i++)
            {
                var t = topics[i];
                // Ordinal, case-sensitive comparison. The loop does not stop at the first match,
                // so if two topics shared a key the later one would be selected. Example:
                // preferredKey "report" against the full list lands on index 5, the sixth topic
                // built.
                if (string.Equals(t.Key, preferredKey, System.StringComparison.Ordinal))
                {
                    selectedIdx = i;
                }

                // Each entry shows a small accent-coloured badge above a wrapping title.
                var panel = new StackPanel { Margin = new Thickness(4, 5, 4, 5) };
                
                // 主題類別標籤
                panel.Children.Add(new TextBlock
                {
                    Text = t.CategoryBadge,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)Application.Current.Resources["Accent"]
                });

                // 主題標題
                panel.Children.Add(new TextBlock
                {
                    Text = TopicTitle(t),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });

                // Tag carries the topic object itself. OnTopicSelected reads the topic back from
                // Tag instead of indexing into a list, so a filtered list needs no index mapping.
                _topicList.Items.Add(new ListBoxItem { Content = panel, Tag = t });
            }

            // Only selects when there is at least one item to select.
            if (_topicList.Items.Count > 0)
            {
                // Even if the same topic was selected before, the Clear above reset the selection.
                // This assignment therefore always raises SelectionChanged, and the document is
                // rebuilt on every call.
                _topicList.SelectedIndex = selectedIdx;
            }
        }

        /// <summary>
        /// Single place where a selection turns into displayed content and a recorded current key.
        /// </summary>
        private void OnTopicSelected(object sender, SelectionChangedEventArgs e)
        {
            // Returns without changing anything when the selection is empty, as during
            // Items.Clear, or when the item carries no HelpTopic tag.
            if (_topicList.SelectedItem is not ListBoxItem item || item.Tag is not HelpTopic topic) return;
            // Recorded before the document is built, so later list rebuilds reselect this topic.
            CurrentTopicKey = topic.Key;
            // Builds a fresh FlowDocument for every selection; nothing from the previous topic's
            // document is reused.
            _docViewer.Document = BuildTopicDocument(topic);
            // Applied to the newly assigned document each time, because every selection replaces
            // the document object.
            UiEnglishDisplay.ApplyDocument(_docViewer.Document);
        }

        /// <summary>
        /// Builds a read-only document in a fixed order: title, codes, input steps, review notes,
        /// then the shortcut table. Apart from the language flag used for fonts, the output depends
        /// only on the topic passed in.
        /// </summary>
        private static FlowDocument BuildTopicDocument(HelpTopic t)
        {
            // A Japanese UI gets Japanese-capable fonts first; otherwise a Traditional Chinese UI
            // font leads. Segoe UI is the last fallback in both comma-separated lists. An infinite
            // ColumnWidth keeps the text from being split into columns.
            var doc = new FlowDocument
            {
                FontFamily = new FontFamily(UiI18n.IsJa ? "Yu Gothic UI, Meiryo UI, Segoe UI" : "Microsoft JhengHei UI, Segoe UI"),
                FontSize = 13,
                PagePadding = new Thickness(28, 22, 28, 24),
                ColumnWidth = double.PositiveInfinity,
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 51))
            };

            // 標題區
            doc.Blocks.Add(new Paragraph(new Bold(new Run(TopicTitle(t))))
            {
                // At 19pt, the topic title is the largest text in the document.
                FontSize = 19,
                Foreground = new SolidColorBrush(Color.FromRgb(31, 78, 121)),
                Margin = new Thickness(0, 0, 0, 12)
            });

            // 封裝帶項目符號的區塊 Helper
            void AddBulletSection(string heading, string[] bullets, Color accentBg, Color accentBorder)
            {
                // 區塊標題
                doc.Blocks.Add(new Paragraph(new Bold(new Run(heading)))
                {
                    // Section headings use 14.5pt and a darker blue. The shortcut heading further
                    // down repeats these values so all four headings look alike.
                    FontSize = 14.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(22, 58, 92)),
                    Margin = new Thickness(0, 12, 0, 6)
                });

                // 帶有左側彩色強調線的容器
                var sec = new Section
                {
                    Background = new SolidColorBrush(accentBg),
                    BorderBrush = new SolidColorBrush(accentBorder),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                // Disc bullets, indented 18 pixels inside the tinted box that has a 3-pixel
                // coloured left edge.
                var list = new List
                {
                    MarkerStyle = TextMarkerStyle.Disc,
                    Margin = new Thickness(18, 2, 0, 2)
                };
                // One list item per string, in array order. An empty array still produces the
                // heading and an empty tinted box.
                foreach (var b in bullets)
                {
                    list.ListItems.Add(new ListItem(new Paragraph(new Run(b)) { Margin = new Thickness(0, 2, 0, 4) }));
                }
                sec.Blocks.Add(list);
                // The box is appended right after its heading paragraph, so each call adds one
                // heading and box pair. The three calls below fix the on-screen order: codes in
                // blue, steps in green, review notes in orange.
                doc.Blocks.Add(sec);
            }

            // 1. 規範條文
            AddBulletSection(
                UiI18n.Pick("📜 法規與設計技術規範依據", "📜 Applicable Codes & Technical Regulations", "📜 適用法令・技術基準の根拠"),
                t.Regulations,
                Color.FromRgb(242, 247, 252),
                Color.FromRgb(46, 134, 193));

            // 2. 輸入操作步驟
            AddBulletSection(
                UiI18n.Pick("🧭 標準輸入與建模流程步驟", "🧭 Standard Input & Modeling Workflow", "🧭 標準入力・モデリング手順"),
                t.InputSteps,
                Color.FromRgb(246, 250, 247),
                Color.FromRgb(46, 125, 50));

            // 3. 審查注意事項
            AddBulletSection(
                UiI18n.Pick("⚠️ 常見審查退件與實務注意事項", "⚠️ Common Peer-Review Pitfalls & Notes", "⚠️ 審査での主な指摘事項・実務上の注意点"),
                t.ReviewPitfalls,
                Color.FromRgb(255, 248, 238),
                Color.FromRgb(239, 108, 0));

            // 4. 常用快捷鍵與全域操作 (表格呈現)
            doc.Blocks.Add(new Paragraph(new Bold(new Run(UiI18n.Pick("⌨️ 常用快捷鍵與高效操作", "⌨️ Keyboard Shortcuts & Quick Actions", "⌨️ ショートカットキー一覧"))))
            {
                // Built inline rather than through AddBulletSection because this content is a
                // table, not a bullet list.
                FontSize = 14.5,
                Foreground = new SolidColorBrush(Color.FromRgb(22, 58, 92)),
                Margin = new Thickness(0, 12, 0, 6)
            });

            // CellSpacing 0 lets neighbouring cell borders touch, so the per-cell right and bottom
            // lines below form a continuous grid inside the table's 1-pixel outer border.
            var shortcutTable = new Table { CellSpacing = 0 };
            shortcutTable.BorderBrush = new SolidColorBrush(Color.FromRgb(208, 216, 226));
            shortcutTable.BorderThickness = new Thickness(1);
            // Fixed 165-pixel key column. Descriptions take the remaining width and wrap.
            shortcutTable.Columns.Add(new TableColumn { Width = new GridLength(165) });
            shortcutTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            // A single row group with no header row; every row is a shortcut.
            var rowGroup = new TableRowGroup();
            // Deconstructs each (Key, Desc) pair and adds one row per shortcut, in array order. A
            // topic with no shortcuts still gets the heading and an empty bordered table.
            foreach (var (key, desc) in t.Shortcuts)
            {
                var tr = new TableRow();
                // 按鍵欄
                tr.Cells.Add(new TableCell(new Paragraph(new Bold(new Run(key)))
                {
                    // Key text uses a monospace font with no paragraph margin, so the cell padding
                    // alone sets the spacing.
                    Margin = new Thickness(0),
                    FontFamily = new FontFamily("Cascadia Mono, Consolas")
                })
                {
                    // The key cell draws right and bottom borders; its right border is the divider
                    // between the two columns.
                    Padding = new Thickness(8, 5, 8, 5),
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(225, 231, 238)),
                    BorderThickness = new Thickness(0, 0, 1, 1)
                });
                // 說明欄
                tr.Cells.Add(new TableCell(new Paragraph(new Run(desc)) { Margin = new Thickness(0) })
                {
                    // The description cell draws only a bottom border; the table's outer border
                    // supplies the right edge.
                    Padding = new Thickness(8, 5, 8, 5),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(225, 231, 238)),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
                // Rows are added in the same order as the topic's Shortcuts array.
                rowGroup.Rows.Add(tr);
            }
            // The group is attached once, after all rows are built.
            shortcutTable.RowGroups.Add(rowGroup);
            // The table is the last block, so shortcuts always close the document.
            doc.Blocks.Add(shortcutTable);

            // Returned unattached; the caller assigns it to the viewer.
            return doc;
        }

        // ━━ 豐富之工程知識資料庫 ━━
        private static List<HelpTopic> BuildTopics()
        {
            // Topic table. The Key strings are what callers pass as initialTopicKey and are
            // matched ordinally. Titles are given in all three languages, while every P call is
            // resolved now to one language. Order here is list order, and the first entry is the
            // fallback selection.
            var list = new List<HelpTopic>();

            // 1. 總覽工作流
            list.Add(new HelpTopic(
                Key: "workflow_overview",
                CategoryBadge: P("STEP 0 · 總覽與兩層導覽", "STEP 0 · Overview & two-tier navigation", "STEP 0 · 概要と 2 階層ナビゲーション"),
                TitleZh: "兩層工作流導覽與快速上手",
                TitleEn: "Two-Tier Workflow Navigation & Getting Started",
                TitleJa: "2階層ナビゲーションと基本ワークフロー",
                Regulations: new[] {
                    P("整合《水土保持技術規範》、《出流管制技術手冊》、《建築物基礎構造設計規範》與《市區道路及附屬工程設計規範》於單一專案模型。", "Integrates the Soil and Water Conservation Technical Regulations (水土保持技術規範), the Runoff Control Technical Manual (出流管制技術手冊), the Building Foundation Structural Design Code (建築物基礎構造設計規範) and the Urban Road and Appurtenant Works Design Code (市區道路及附屬工程設計規範) in a single project model.", "『水土保持技術規範』、『出流管制技術手冊』、『建築物基礎構造設計規範』、『市區道路及附屬工程設計規範』を一つのプロジェクトモデルに統合しています。"),
                    P("所有底層物理演算嚴格採用國際標準 SI 公制（m、kN、kPa、m³/s）；前端可隨時無損切換 SI／US 美制輸入顯示（NIST SP 811 精確常數）。", "All underlying physics calculations strictly use SI units (m, kN, kPa, m³/s); the interface can switch the input display between SI and US customary units at any time without loss (exact NIST SP 811 constants).", "内部の物理計算はすべて SI 単位系（m、kN、kPa、m³/s）で行います。画面の入力表示は SI と US 単位系をいつでも損失なく切り替えられます（NIST SP 811 の厳密な換算定数）。")
                },
                InputSteps: new[] {
                    P("1. 點選頂部「📚 範例」開啟視覺化範例目錄，或按「新專案… (Ctrl+N)」建立專案。", "1. Click \"📚 Examples\" at the top to open the visual example catalog, or press \"New Project… (Ctrl+N)\" to create a project.", "1. 上部の「📚 サンプル」でサンプルカタログを開くか、「新規作成… (Ctrl+N)」でプロジェクトを作成します。"),
                    P("2. 依左側上方【建模與設定流程】1 → 5 順序檢查基地地形、水文雨量、排水滯洪、邊坡擋土與規範方案。", "2. Follow steps 1 → 5 of [Modeling workflow] at the top left to review site terrain, hydrology and rainfall, drainage and detention, slopes and retaining structures, and codes and scenarios.", "2. 左上の【モデル構築・設定】の 1 → 5 の順に、敷地地形、水文・降雨、排水・調整池、斜面・擁壁、設計基準・ケースを確認します。"),
                    P("3. 按下右上角「執行計算 (F5)」，於左側下方【成果與工作台】檢視平面地圖、剖面圖、三維場景、檢核表與計算書預覽。", "3. Press \"Run (F5)\" at the top right, then review the plan map, sections, 3D scene, check table and calculation report preview under [Results & workbench] at the bottom left.", "3. 右上の「計算実行 (F5)」を押し、左下の【解析結果・作業台】で平面マップ、断面図、3D シーン、照査一覧、計算書プレビューを確認します。")
                },
                ReviewPitfalls: new[] {
                    P("送審前務必關閉頂部「快速預覽」開關並重算一次完整結果，確保二維淹水、方案比較與敏感度掃描均納入計算書。", "Before submission, turn off \"Fast Preview\" at the top and run a full calculation once, so that 2D flooding, scenario comparison and sensitivity sweeps are all included in the calculation report.", "審査提出前には上部の「高速プレビュー」をオフにして完全な再計算を一度行い、2 次元浸水、ケース比較、感度分析がすべて計算書に含まれるようにしてください。"),
                    P("修改右側參數後，狀態列會提示「設定已變更 · 結果待更新」，請按 F5 更新計算後再匯出 PDF 或交付檔。", "After you edit parameters on the right, the status bar shows \"Settings changed · results pending\"; press F5 to update the calculation before exporting a PDF or deliverables.", "右側のパラメータを変更すると、ステータスバーに「設定変更あり · 結果未更新」と表示されます。F5 で再計算してから PDF や納品ファイルを出力してください。")
                },
                Shortcuts: new[] {
                    ("F1", P("開啟脈絡敏感工程說明視窗（自動定位目前頁面主題）", "Open the context-sensitive engineering help (opens the topic for the current page)", "状況に応じた技術ヘルプを開く（現在のページの項目を自動表示）")),
                    ("F5 / Esc", P("執行完整或快速計算 ／ 中止計算中工作", "Run a full or fast calculation / cancel the running calculation", "完全計算または高速計算を実行 ／ 実行中の計算を中止")),
                    ("Ctrl + N / Ctrl + S", P("建立新專案精靈 ／ 合併參數並儲存專案檔", "New project wizard / merge parameters and save the project file", "新規プロジェクトウィザード ／ パラメータを統合してプロジェクトファイルを保存")),
                    ("Ctrl + K", P("開啟全域快速跳轉面板（模糊搜尋頁面、工具與參數）", "Open the quick jump palette (fuzzy search for pages, tools and parameters)", "クイックジャンプパネルを開く（ページ・ツール・パラメータをあいまい検索）"))
                }
            ));

            // 2. 地形、集水區與 2D 淹水
            list.Add(new HelpTopic(
                Key: "site_flood2d",
                CategoryBadge: P("STEP 1 & MAP · 地形與二維淹水", "STEP 1 & MAP · Terrain & 2D flooding", "STEP 1 & MAP · 地形と 2 次元浸水"),
                TitleZh: "基地地形整地、GIS 疊圖與二維淹水模擬",
                TitleEn: "Site Terrain, GIS Overlay & 2D Shallow-Water Flood",
                TitleJa: "敷地地形・GIS 重ね合わせ・2D 氾濫解析",
                Regulations: new[] {
                    P("《水土保持技術規範》第 25～29 條（坡度分級分析：一至六級坡統計與平均坡度計算，採三階有限差分或建築技術規則丘塊法）。", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 25–29: slope class analysis (statistics for slope classes 1 to 6 and average slope) by third-order finite differences or the hill-block method of the Building Technical Regulations (建築技術規則).", "『水土保持技術規範』第 25～29 条（傾斜区分の解析：1～6 級の傾斜区分の集計と平均勾配の計算。3 次の有限差分または『建築技術規則』の丘塊法を使用）。"),
                    P("《出流管制技術手冊》二維地表淹水模擬（守恆型淺水波方程 HLL 近似黎曼解算器，評估開發前後基地內外最大淹水深差 Δh）。", "Runoff Control Technical Manual (出流管制技術手冊): 2D surface flood simulation with conservative shallow-water equations and the HLL approximate Riemann solver, assessing the maximum flood depth difference Δh inside and outside the site before and after development.", "『出流管制技術手冊』による 2 次元地表浸水シミュレーション（保存形の浅水方程式、HLL 近似リーマンソルバー。開発前後の敷地内外の最大浸水深の差 Δh を評価）。"),
                    P("全基地土石方平衡（挖填方格網體積、鬆實方轉換係數與運土平衡檢核）。", "Site-wide earthwork balance (cut and fill grid volumes, bulking/compaction conversion factors and haul balance check).", "敷地全体の土量バランス（切土・盛土のメッシュ体積、ほぐし・締固めの換算係数、運土バランスの照査）。")
                },
                InputSteps: new[] {
                    P("1. 於【1 基地與地形】設定 DEM 點雲 CSV／GeoTIFF 或整地高程面，並可於「平面地圖」載入國土測繪中心通用電子地圖／正射影像與 DXF 底圖。", "1. In [1 Site & Terrain], set a DEM point cloud (CSV/GeoTIFF) or a graded surface; on the \"Plan Map\" you can load the NLSC general electronic map or orthoimagery and DXF basemaps.", "1. 【1 敷地・地形】で DEM 点群（CSV／GeoTIFF）または造成面を設定します。「平面マップ」では台湾国土測絵中心の電子地図・オルソ画像や DXF の背景地図を読み込めます。"),
                    P("2. 使用地圖工具列「點／線／多邊形」直接繪製集水區、管渠、滯洪池或建築物阻水區塊，自動帶入面積與流路長。", "2. Use \"Point / Line / Polygon\" on the map toolbar to draw catchments, pipes, detention ponds or building blocks directly; area and flow path length are filled in automatically.", "2. 地図ツールバーの「点／線／多角形」で集水域、管渠、調整池、建物の阻水ブロックを直接作図すると、面積と流路長が自動入力されます。"),
                    P("3. 若啟用 `[flood2d]`，確認格網解析度 `cell`、邊界條件與地表曼寧粗糙度 `n` 後按 F5 演算。", "3. If `[flood2d]` is enabled, check the grid resolution `cell`, the boundary conditions and the surface Manning roughness `n`, then press F5.", "3. `[flood2d]` を有効にした場合は、格子解像度 `cell`、境界条件、地表のマニング粗度 `n` を確認してから F5 で計算します。")
                },
                ReviewPitfalls: new[] {
                    P("審查常見退件：TWD97 二度分帶（EPSG:3826，桃園以北／本島常用 121° 中央經線，澎湖常用 119°）座標系誤混 WGS84 經緯度。", "Common reason for rejection: mixing up the TWD97 2-degree TM coordinate system (EPSG:3826; central meridian 121° commonly used north of Taoyuan and on the main island, 119° for Penghu) with WGS84 latitude/longitude.", "審査でよくある差し戻し：TWD97 2 度帯（EPSG:3826。桃園以北・本島は中央経線 121°、澎湖は 119° が一般的）の座標系と WGS84 の緯度経度の混同。"),
                    P("二維淹水檢核須確認開發後對鄰地及下游排水路無造成額外淹水風險（切換地圖「水深差（後−前）」圖層一目了然）。", "The 2D flood check must confirm that the development creates no additional flood risk for neighboring land and downstream drainage channels (switch on the \"Depth difference (after − before)\" map layer to see it at a glance).", "2 次元浸水の照査では、開発後に隣接地や下流の排水路へ追加の浸水リスクが生じないことを確認する必要があります（地図の「水深差（後−前）」レイヤーで一目で確認できます）。"),
                    P("山坡地開發計算平均坡度時，應確認採用水保法規或建築技術規則第 261 條丘塊法，並於計算書註明網格間距。", "When calculating the average slope for hillside development, confirm whether the SWC regulations or the hill-block method of the Building Technical Regulations (建築技術規則), Art. 261, applies, and state the grid spacing in the calculation report.", "山地開発で平均勾配を計算する際は、水土保持法令と『建築技術規則』第 261 条の丘塊法のどちらを採用するかを確認し、計算書にメッシュ間隔を明記してください。")
                },
                Shortcuts: new[] {
                    (P("滑鼠滾輪 / 右鍵拖曳", "Mouse wheel / right-drag", "マウスホイール ／ 右ドラッグ"), P("於平面地圖以游標為中心縮放 ／ 平移圖面", "Zoom around the cursor / pan the plan map", "平面マップをカーソル中心で拡大縮小 ／ 移動")),
                    ("1 / 2 / 3 / Esc", P("地圖繪製模式切換（選取／量測／繪製元件／取消繪製）", "Switch map modes (select / measure / draw element / cancel drawing)", "地図の作図モードを切替（選択／計測／要素の作図／作図の取消し）")),
                    (P("空白鍵", "Space", "スペースキー"), P("於二維淹水地圖播放／暫停淹水歷程動畫", "Play / pause the flood animation on the 2D flood map", "2 次元浸水マップで浸水過程のアニメーションを再生／一時停止"))
                }
            ));

            // 3. 出流管制與滯洪池演算
            list.Add(new HelpTopic(
                Key: "hydrology_outflow",
                CategoryBadge: P("STEP 2–3 · 水文、排水與出流管制", "STEP 2–3 · Hydrology, drainage & runoff control", "STEP 2–3 · 水文・排水・流出抑制"),
                TitleZh: "水文雨量、排水溝涵與出流管制滯洪演算",
                TitleEn: "Hydrology, Storm Drainage & Outflow Detention",
                TitleJa: "水文降雨・排水管網・流出抑制調整池",
                Regulations: new[] {
                    P("《水土保持技術規範》第 16～21 條（合理化公式 Q = (1/360)·C·I·A、Rumbsy／Kirpich／Kadoya 集流時間公式、重現期距規定）。", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 16–21: rational formula Q = (1/360)·C·I·A, Rumbsy / Kirpich / Kadoya time of concentration formulas and return period requirements.", "『水土保持技術規範』第 16～21 条（合理式 Q = (1/360)·C·I·A、Rumbsy／Kirpich／Kadoya の到達時間式、再現期間の規定）。"),
                    P("《水土保持技術規範》第 85～94 條（排水溝曼寧流速限值 0.8～3.0 m/s、安全出水高、跌水工與靜水池消能設計）。", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 85–94: Manning velocity limits of 0.8–3.0 m/s for drainage ditches, freeboard, and energy dissipation design of drop structures and stilling basins.", "『水土保持技術規範』第 85～94 条（排水路のマニング流速の制限 0.8～3.0 m/s、余裕高、落差工・静水池の減勢設計）。"),
                    P("《出流管制計畫書與規劃書審核監督及免辦認定辦法》第 12～14 點（2、5、10、25、50、100 年重現期洪峰削減，開發後洪峰不得大於開發前）。", "Regulations for the Review, Supervision and Exemption of Runoff Control Plans (出流管制計畫書與規劃書審核監督及免辦認定辦法), Points 12–14: peak reduction for the 2-, 5-, 10-, 25-, 50- and 100-year return periods; the post-development peak must not exceed the pre-development peak.", "『出流管制計畫書與規劃書審核監督及免辦認定辦法』第 12～14 点（2、5、10、25、50、100 年再現期間のピーク流量の低減。開発後のピークは開発前を超えてはなりません）。"),
                    P("《建築技術規則建築設計施工編》綠建築基準：建築基地保水指標 λ 與設計保水量檢核。", "Building Technical Regulations, Building Design and Construction Chapter (建築技術規則建築設計施工編), green building criteria: building site water retention index λ and design retention volume check.", "『建築技術規則建築設計施工編』の緑建築基準：建築敷地の保水指標 λ と設計保水量の照査。")
                },
                InputSteps: new[] {
                    P("1. 點選【2 水文與雨量】選定雨量測站 Horner 參數（a, b, c）與交替區塊法尖峰位置（r 常取 0.4～0.5），輸入開發前後逕流係數 C。", "1. In [2 Hydrology & Rain], choose the rain gauge Horner parameters (a, b, c) and the peak position for the alternating block method (r is often 0.4–0.5), and enter the pre- and post-development runoff coefficients C.", "1. 【2 水文・降雨】で雨量観測所の Horner 係数（a, b, c）と交互ブロック法のピーク位置（r は 0.4～0.5 が一般的）を選び、開発前後の流出係数 C を入力します。"),
                    P("2. 點選【3 排水／出流／滯洪】設定滯洪池面積—高程曲線（H-A-V）、放流孔口／溢流堰／抽水機與下游排水溝斷面。", "2. In [3 Drain & Detention], set the detention pond area–elevation curve (H-A-V), the outlet orifice / overflow weir / pumps and the downstream ditch section.", "2. 【3 排水・流出・調整池】で調整池の面積－標高曲線（H-A-V）、放流オリフィス／余水吐／ポンプ、下流排水路の断面を設定します。"),
                    P("3. 可勾選孔口自動反算（`size_orifice`），讓核心自動求得同時滿足各重現期削減規定之最佳放流管徑。", "3. You can enable automatic orifice sizing (`size_orifice`) so that the engine finds the best outlet diameter that meets the reduction requirements for all return periods at once.", "3. オリフィスの自動逆算（`size_orifice`）を有効にすると、各再現期間の低減規定を同時に満たす最適な放流管径をエンジンが自動で求めます。")
                },
                ReviewPitfalls: new[] {
                    P("集流時間 Tc 若計算值過短，依實務審查慣例須檢核最小集流時間下限（坡地常取 5～10 分鐘、都市雨水下水道進流時間 5～15 分鐘）。", "If the computed time of concentration Tc is very short, review practice requires checking a minimum Tc (often 5–10 minutes for hillsides, and an inlet time of 5–15 minutes for urban storm sewers).", "到達時間 Tc の計算値が短すぎる場合は、審査の慣例に従い最小到達時間を照査してください（山地では 5～10 分、都市の雨水管渠の流入時間は 5～15 分が一般的）。"),
                    P("滯洪沉砂池須區分「泥砂生產量沉砂容積」與「有效滯洪容積」，沉砂空間不得重複計入有效削峰滯洪體積！", "Detention-sediment basins must distinguish the \"sediment storage volume for sediment yield\" from the \"effective detention volume\"; sediment storage must not also be counted as effective peak-reduction volume!", "調整池兼沈砂池では「土砂生産量に対する沈砂容量」と「有効調整容量」を区別してください。沈砂容量を有効なピークカット容量に重複して算入してはいけません。"),
                    P("重力式放流孔口應確認最低放流高程高於下游承受水體計畫洪水位（或考慮尾水頂托效應與防淤阻塞設計）。", "For gravity outlet orifices, confirm that the lowest outlet elevation is above the design flood level of the receiving water downstream (or account for tailwater backwater effects and anti-clogging design).", "自然流下の放流オリフィスは、最低放流標高が下流の受水域の計画高水位より高いことを確認してください（または背水の影響と閉塞防止の設計を考慮してください）。")
                },
                Shortcuts: new[] {
                    (P("點擊歷線圖曲線", "Click a hydrograph curve", "ハイドログラフの曲線をクリック"), P("查詢各時刻入流 Qin、出流 Qout 與池水位 H 精確數值", "Read the exact inflow Qin, outflow Qout and pond level H at each time", "各時刻の流入量 Qin、流出量 Qout、池の水位 H を正確に表示")),
                    (P("複製報告圖鈕", "Copy-figure button", "図のコピーボタン"), P("以 300 DPI 高解析白底將歷線圖複製至剪貼簿貼入報告", "Copy the hydrograph to the clipboard at 300 DPI on a white background for reports", "ハイドログラフを 300 DPI・白背景でクリップボードにコピーし、報告書に貼り付け"))
                }
            ));

            // 4. 邊坡穩定與擋土牆
            list.Add(new HelpTopic(
                Key: "slope_geotech",
                CategoryBadge: P("STEP 4 · 邊坡、擋土牆與大地工程", "STEP 4 · Slopes, retaining walls & geotechnics", "STEP 4 · 斜面・擁壁・地盤の検討"),
                TitleZh: "二維邊坡穩定、各型擋土牆、防砂壩與液化基樁",
                TitleEn: "2D Slope Stability, Retaining Walls, Check Dams & Geotech",
                TitleJa: "2D 斜面安定・擁壁・砂防堰堤・液状化・杭基礎",
                Regulations: new[] {
                    P("《水土保持技術規範》第 69～72 條：邊坡穩定安全係數規定（平時 FS ≥ 1.50、暴雨 FS ≥ 1.20、地震 FS ≥ 1.10–1.20；支援 Bishop 簡化法、Spencer 法、Morgenstern-Price 法與非圓弧滑動面）。", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 69–72: required factors of safety for slope stability (normal FS ≥ 1.50, storm FS ≥ 1.20, earthquake FS ≥ 1.10–1.20); the simplified Bishop, Spencer and Morgenstern-Price methods and non-circular slip surfaces are supported.", "『水土保持技術規範』第 69～72 条：斜面安定の安全率の規定（常時 FS ≥ 1.50、豪雨時 FS ≥ 1.20、地震時 FS ≥ 1.10–1.20）。簡易 Bishop 法、Spencer 法、Morgenstern-Price 法、非円弧すべり面に対応しています。"),
                    P("《水土保持技術規範》第 120 條及《建築物基礎構造設計規範》：懸臂式／重力式／加勁式（MSE）／蛇籠擋土牆之抗滑動（FS ≥ 1.5 / 地震 1.2）、抗傾倒（FS ≥ 2.0 / 地震 1.5）與基底承載力檢核。", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 120, and the Building Foundation Structural Design Code (建築物基礎構造設計規範): sliding (FS ≥ 1.5 / earthquake 1.2), overturning (FS ≥ 2.0 / earthquake 1.5) and base bearing capacity checks for cantilever, gravity, reinforced (MSE) and gabion retaining walls.", "『水土保持技術規範』第 120 条および『建築物基礎構造設計規範』：片持ち式／重力式／補強土（MSE）／ふとんかご擁壁の滑動（FS ≥ 1.5／地震時 1.2）、転倒（FS ≥ 2.0／地震時 1.5）、底面の支持力の照査。"),
                    P("《建築物耐震設計規範》與基礎規範：SPT-N 四法（HBF 2012、NCEER、JRA 2017、建築耐震規範）土壤液化潛能指數 PL、單樁／群樁承載與擋土深開挖穩定。", "Seismic Design Code for Buildings (建築物耐震設計規範) and the foundation code: liquefaction potential index PL by four SPT-N methods (HBF 2012, NCEER, JRA 2017 and the building seismic code), single and group pile capacity, and stability of deep excavations with retaining walls.", "『建築物耐震設計規範』と基礎の基準：SPT-N による 4 手法（HBF 2012、NCEER、JRA 2017、建築耐震基準）の液状化危険度指数 PL、単杭・群杭の支持力、山留め深掘削の安定。")
                },
                InputSteps: new[] {
                    P("1. 點選【4 邊坡／擋土／大地】切換至「剖面圖」，即使尚未按 F5 亦會即時繪出地表折線、地層分界、地下水位線與擋土結構草稿。", "1. Click [4 Slope & Geotech] to switch to the \"2D Section\" view; even before you press F5 it draws the ground profile, stratum boundaries, groundwater line and a draft of the retaining structure in real time.", "1. 【4 斜面・擁壁・地盤】を押すと「2D 断面図」に切り替わり、F5 を押す前でも地表線、地層境界、地下水位線、擁壁の下書きを即座に描画します。"),
                    P("2. 可直接於剖面圖拖曳地層頂點、滑動圓心搜尋框或擋土牆尺寸控點，右側參數自動同步更新（支援 Ctrl+Z 復原）。", "2. Drag stratum vertices, the slip circle center search box or retaining wall dimension handles directly on the section; the parameters on the right update automatically (Ctrl+Z undoes).", "2. 断面図上で地層の頂点、すべり円の中心探索範囲、擁壁の寸法ハンドルを直接ドラッグでき、右側のパラメータも自動で更新されます（Ctrl+Z で元に戻せます）。"),
                    P("3. 按 F5 計算後，滑鼠移至控制滑動面切片上，下方資訊列即時顯示逐片重量 W、孔隙水壓 u·l、有效正向力 N' 與抗剪強度 S。", "3. After calculating with F5, hover over a slice of the critical slip surface to see its weight W, pore water force u·l, effective normal force N' and shear strength S in the info bar below.", "3. F5 で計算後、臨界すべり面のスライスにマウスを合わせると、下の情報バーにスライスごとの重量 W、間隙水圧 u·l、有効垂直力 N'、せん断強さ S を表示します。")
                },
                ReviewPitfalls: new[] {
                    P("暴雨工況（storm）常因未合理抬升常時地下水位線或未考慮地表張力裂縫充水，導致審查委員質疑暴雨安全係數偏高。", "In the storm case (storm), reviewers often question factors of safety that are too high because the groundwater line was not raised reasonably above the normal level, or water-filled tension cracks were not considered.", "豪雨時（storm）は、常時の地下水位を合理的に上昇させていない、または地表の引張亀裂への湛水を考慮していないために、審査委員から豪雨時の安全率が高すぎると指摘されることがよくあります。"),
                    P("地震水平震度係數 kh 應與工址工址設計水平譜加速度（如 kh = 0.5·SDS 或規範分區查表值）勾稽一致，切勿未附依據逕填 0.10。", "The horizontal seismic coefficient kh must be consistent with the site design horizontal spectral acceleration (for example kh = 0.5·SDS or the code zone table value); never enter 0.10 without a stated basis.", "地震時の水平震度 kh は、現地の設計水平スペクトル加速度（kh = 0.5·SDS や基準の地域区分表の値など）と整合させてください。根拠なしに 0.10 と入力してはいけません。"),
                    P("擋土牆牆背回填土若為傾斜坡面（β > 0），主動土壓力係數須採 Mononobe-Okabe 地震動土壓公式並檢核 β < φ' − θ 幾何極限。", "If the backfill behind a retaining wall is sloped (β > 0), the active earth pressure coefficient must use the Mononobe-Okabe seismic earth pressure formula and the geometric limit β < φ' − θ must be checked.", "擁壁背面の盛土が傾斜している場合（β > 0）、主働土圧係数には物部・岡部の地震時土圧式を用い、幾何学的な限界 β < φ' − θ を照査してください。")
                },
                Shortcuts: new[] {
                    (P("剖面圖左鍵拖曳頂點", "Left-drag vertices on the section", "断面図で頂点を左ドラッグ"), P("直接互動調整地表折線、地層介面、水位線或擋土牆斷面尺寸", "Interactively adjust the ground profile, stratum interfaces, water line or retaining wall dimensions", "地表線、地層境界、水位線、擁壁の断面寸法を直接調整")),
                    ("Ctrl + Z / Ctrl + Y", P("復原 ／ 重做上一步幾何拖曳或參數修改", "Undo / redo the last geometry drag or parameter change", "直前の形状ドラッグやパラメータ変更を元に戻す ／ やり直す"))
                }
            ));

            // 5. 法規檢核與敏感度分析
            list.Add(new HelpTopic(
                Key: "scenario_checks",
                CategoryBadge: P("STEP 5 & CHECKS · 規範、檢核與方案比較", "STEP 5 & CHECKS · Codes, checks & scenarios", "STEP 5 & CHECKS · 設計基準・照査・ケース比較"),
                TitleZh: "多規範體系、法規檢核總表與敏感度分析",
                TitleEn: "Design Jurisdictions, Code Checks & Sensitivity Sweeps",
                TitleJa: "設計基準体系・照査一覧・ケース比較・感度分析",
                Regulations: new[] {
                    P("支援臺灣水保／水利／建築基礎規範主判定，並可設定國際規範對照（US FHWA ASD/LRFD、日本道路土工擁壁工指針、Eurocode 7 DA1/DA2）。", "Primary verdicts follow Taiwan's SWC, hydraulic and building foundation codes, and you can add foreign code comparisons (US FHWA ASD/LRFD, Japan Road Earthwork Retaining Wall Guidelines, Eurocode 7 DA1/DA2).", "台湾の水土保持・水利・建築基礎の基準で主判定を行い、海外基準との比較（US FHWA ASD/LRFD、日本の道路土工 擁壁工指針、Eurocode 7 DA1/DA2）も設定できます。"),
                    P("「檢核」頁集中列出全案所有水文、水理、滯洪、邊坡、擋土牆、防砂壩與大地工程之計算值、規範門檻與 OK／NG 判定。", "The \"Checks\" page lists the computed values, code limits and OK/NG verdicts for all hydrology, hydraulics, detention, slope, retaining wall, check dam and geotechnical items in the project.", "「基準照査」ページに、プロジェクト全体の水文、水理、調整池、斜面、擁壁、砂防堰堤、地盤の計算値・基準値・OK／NG 判定をまとめて表示します。")
                },
                InputSteps: new[] {
                    P("1. 於「檢核」頁開啟「只顯示不符合」開關，雙擊任一 NG 列或點選「→」定位鈕，立即跳轉至該元件之剖面圖、歷線圖或參數列。", "1. On the \"Checks\" page, turn on \"Show failing only\", then double-click any NG row or click the \"→\" locate button to jump to that element's section, hydrograph or parameter row.", "1. 「基準照査」ページで「不適合のみ表示」をオンにし、NG 行をダブルクリックするか「→」ボタンを押すと、その要素の断面図、ハイドログラフ、パラメータ行へ移動します。"),
                    P("2. 於【5 方案與規範】定義 `[[scenarios]]` 比較不同滯洪池面積或邊坡工法，或以 `[[sweeps]]` 掃描凝聚力 c'、摩擦角 φ' 對 FS 之敏感度曲線。", "2. In [5 Scenarios & Codes], define `[[scenarios]]` to compare different detention pond areas or slope methods, or use `[[sweeps]]` to scan the sensitivity of FS to cohesion c' and friction angle φ'.", "2. 【5 ケース・設計基準】で `[[scenarios]]` を定義して調整池の面積や斜面工法を比較したり、`[[sweeps]]` で粘着力 c'・内部摩擦角 φ' に対する FS の感度曲線を求めたりできます。")
                },
                ReviewPitfalls: new[] {
                    P("若專案設定了安全係數覆寫（Safety Factor Overrides），計算書會自動揭露覆寫值與法定基準值差異，送審時請確認未低於法定下限。", "If the project sets factor of safety overrides, the calculation report automatically discloses the difference between each override and the statutory value; before submission, confirm none is below the statutory minimum.", "プロジェクトで安全率の上書き（Safety Factor Overrides）を設定している場合、計算書に上書き値と法定基準値の差が自動で記載されます。審査提出時には法定下限を下回っていないことを確認してください。")
                },
                Shortcuts: new[] {
                    (P("雙擊檢核列", "Double-click a check row", "照査行をダブルクリック"), P("自動切換至對應圖面並高亮聚焦該檢核元件", "Switch to the corresponding drawing and highlight the checked element", "対応する図面に切り替え、その照査対象の要素を強調表示"))
                }
            ));

            // 6. 計算書與專業 3D 交付
            list.Add(new HelpTopic(
                Key: "report",
                CategoryBadge: P("REPORT & PDF · 計算書預覽與列印交付", "REPORT & PDF · Report preview & delivery", "REPORT & PDF · 計算書のプレビューと印刷・納品"),
                TitleZh: "視覺化章節核取樹、簽證守門清單、3D 互動網頁與採購評估包",
                TitleEn: "Chapter Tree, Sign-Off Gate, 3D HTML Showcase & PDF Export",
                TitleJa: "章選択ツリー・出力前チェック・3D 展示 HTML・高品質 PDF 出力",
                Regulations: new[] {
                    P("計算書預設以標準 A4 直向排版，自動列出採用的公式符號、逐步代入過程、規範條號對照表與專業技師簽證簽認欄。", "The calculation report uses a standard A4 portrait layout by default and automatically lists the formula symbols used, step-by-step substitution, a code article cross-reference table and the professional engineer certification block.", "計算書は標準で A4 縦向きに組版され、使用した公式の記号、段階的な代入過程、基準条番号の対照表、技師認証の署名欄を自動で記載します。"),
                    P("內建「簽證前未確認預設值／佔位值強制勾選守門員」：匯出正式簽證檔前自動攔截 `# @placeholder:`、合成測站、預設年雨量 2500 mm 與未標註試驗確認之預設非飽和滲流曲線。", "Built-in \"pre-certification gate for unconfirmed default and placeholder values\": before official certified files are exported, it automatically stops on `# @placeholder:`, synthetic gauge stations, the default annual rainfall of 2500 mm and default unsaturated seepage curves not marked as test-confirmed.", "「認証前の未確認の初期値・仮置き値の強制チェック」を内蔵：正式な認証ファイルを出力する前に、`# @placeholder:`、合成した観測所、既定の年降水量 2500 mm、試験で確認済みと明記されていない既定の不飽和浸透曲線を自動で検出して止めます。"),
                    P("支援一鍵匯出零外部依賴之「免安裝單頁三維淹水／邊坡／地形互動展示檔（`.html`）」與「內部採購呈核評估簡報包」。", "One click exports a dependency-free \"no-install single-page interactive 3D flood / slope / terrain showcase (`.html`)\" and an \"internal procurement approval brief pack\".", "外部依存のない「インストール不要の 1 ページの 3D 浸水・斜面・地形インタラクティブ展示ファイル（`.html`）」と「社内導入稟議パッケージ」をワンクリックで出力できます。")
                },
                InputSteps: new[] {
                    P("1. 於「計算書預覽」頁左側「章節核取樹」勾選或取消二級章／三級節（父章節勾選自動連動全選／取消子小節），右側 A4 預覽即時更新。", "1. On the \"Report\" page, check or uncheck second-level chapters and third-level sections in the chapter tree on the left (checking a parent selects or clears all its children); the A4 preview on the right updates immediately.", "1. 「計算書」ページ左側の章選択ツリーで第 2 階層の章・第 3 階層の節をチェックまたは解除すると（親の章をチェックすると子の節も連動して選択・解除）、右側の A4 プレビューが即座に更新されます。"),
                    P("2. 點擊「僅選檢核摘要」可一鍵篩選出檢核總表與結論章節；點擊「寫回 [report]」可將勾選章節存入專案設定。", "2. Click \"Check summary only\" to select just the check table and conclusion chapters; click \"Write back [report]\" to save the checked chapters to the project settings.", "2. 「照査概要のみ」を押すと照査一覧と結論の章だけを選択できます。「[report] に書き戻す」を押すと、チェックした章をプロジェクト設定に保存します。"),
                    P("3. 勾選頂部「附專業技師簽證欄」，點擊「📄 匯出 PDF…」輸出高品質 PDF；點擊「🌐 3D 互動展示 (.html)…」可產出供業主手機雙指旋轉檢視之單頁靜態展示檔（動畫構件各取代表時刻呈現，如滯洪池最高水位、淹水範圍最大，時刻列於畫面說明，非同一時刻之全場水況）；點擊「📑 採購呈核評估包…」可產出含稅報價請購呈核說帖與浮水印樣張。", "3. Check \"Include engineer certification block\" at the top and click \"📄 Export PDF…\" for a high-quality PDF; click \"🌐 3D interactive showcase (.html)…\" to produce a single-page static file the owner can rotate with two fingers on a phone (each animated component is shown at its own representative moment, such as the pond's highest stage or the largest flooded extent, listed in the on-screen notes; it is not the whole site at one instant); click \"📑 Procurement approval pack…\" to produce a tax-inclusive quotation, a purchase approval memo and watermarked samples.", "3. 上部の「技師認証欄を付ける」をチェックし、「📄 PDF 出力…」で高品質な PDF を出力します。「🌐 3D インタラクティブ展示 (.html)…」では、施主がスマートフォンで 2 本指で回転して確認できる 1 ページの静的展示ファイルを作成できます（アニメーションのある部材は調整池の最高水位、浸水範囲最大などそれぞれの代表時刻で表示し、時刻は画面の説明に示します。全域の同一時刻の状況ではありません）。「📑 導入稟議パッケージ…」では税込見積・購入稟議書・透かし入りサンプルを作成できます。")
                },
                ReviewPitfalls: new[] {
                    P("正式送審計算書請於 `[project]` 與 `[report]` 填妥案件名稱、起造／申請人、設計單位與簽證技師姓名，使頁首頁尾與簽證欄完整呈現。", "For an official submission report, fill in the project name, owner / applicant, design firm and certifying engineer's name in `[project]` and `[report]` so that the headers, footers and certification block are complete.", "正式な審査提出用の計算書では、`[project]` と `[report]` に案件名、建築主・申請者、設計者、認証技師の氏名を入力し、ヘッダー・フッターと認証欄が完全に表示されるようにしてください。"),
                    P("若專案由單項速算工具轉入或引用經驗預設曲線，請務必於簽證前檢核清單點選「🎯 跳轉修改」回填工址實測參數，或逐項核實打勾確認。", "If the project came from a quick calculation tool or uses empirical default curves, use \"🎯 Go to edit\" in the pre-certification checklist to fill in measured site parameters, or verify and check off each item.", "プロジェクトを単項目の速算ツールから取り込んだ場合や経験的な既定曲線を使用している場合は、認証前チェックリストの「🎯 移動して修正」で現地の実測パラメータを入力するか、各項目を確認してチェックしてください。")
                },
                Shortcuts: new[] {
                    (P("點選章節樹標題", "Click a chapter tree title", "章選択ツリーの見出しをクリック"), P("平滑捲動右側 A4 預覽至該章節開頭", "Smoothly scroll the A4 preview on the right to the start of that chapter", "右側の A4 プレビューをその章の先頭までスクロール")),
                    (P("勾選章節樹核取方塊", "Check a chapter tree box", "章選択ツリーのチェックボックス"), P("即時納入或排除該章節（父子節點自動雙向連動）", "Include or exclude that chapter immediately (parent and child nodes stay in sync)", "その章をすぐに含める・除外する（親子のノードは双方向に連動）"))
                }
            ));

            // 7. 工程速算工具箱
            list.Add(new HelpTopic(
                Key: "toolbox",
                CategoryBadge: P("TOOLBOX · 免開專案工程速算工具箱", "TOOLBOX · Quick calculations without a project", "TOOLBOX · プロジェクト不要の速算ツール箱"),
                TitleZh: "工程速算工具箱與一鍵轉為專案元件",
                TitleEn: "Quick Engineering Toolbox & Element Creation",
                TitleJa: "プロジェクト不要の技術速算ツール箱",
                Regulations: new[] {
                    P("內建水理速算（曼寧明渠、涵管、寬頂／銳緣堰、孔口、水躍靜水池）、水文滯洪（合理化法、快速滯洪容積）、結構擋土（懸臂牆、重力牆、蛇籠）、大地基礎（主動／被動土壓力、淺基礎承載力、單樁）與單位換算。", "Built-in quick calculations for hydraulics (Manning open channels, culverts, broad-crested / sharp-crested weirs, orifices, hydraulic jump stilling basins), hydrology and detention (rational method, quick detention volume), retaining structures (cantilever walls, gravity walls, gabions), foundations (active / passive earth pressure, shallow foundation bearing capacity, single piles) and unit conversion.", "水理（マニング式の開水路、カルバート、広頂堰・刃形堰、オリフィス、跳水式の静水池）、水文・調整池（合理式、簡易調整容量）、擁壁（片持ち式、重力式、ふとんかご）、基礎（主働・受働土圧、直接基礎の支持力、単杭）、単位換算の速算を内蔵しています。")
                },
                InputSteps: new[] {
                    P("1. 無須開啟 `.toml` 專案檔，直接點選左側底部「工程速算工具箱」即可輸入數值即時試算。", "1. No `.toml` project file is needed: click \"Toolbox\" at the bottom left and enter values for an instant trial calculation.", "1. `.toml` プロジェクトファイルを開かなくても、左下の「ツール箱」を押して値を入力するだけで即座に試算できます。"),
                    P("2. 點擊「複製計算式」可複製完整計算過程文字；若已開啟專案，點擊「建立為專案元件」可將試算完成的斷面直接寫入目前專案！", "2. Click \"Copy calculation\" to copy the full calculation text; if a project is open, click \"Create as project element\" to write the trial section directly into the current project.", "2. 「計算式をコピー」で計算過程の全文をコピーできます。プロジェクトを開いている場合は「プロジェクト要素として作成」で試算した断面を現在のプロジェクトに直接書き込めます。")
                },
                ReviewPitfalls: new[] {
                    P("工具箱單項速算供初步斷面試算與獨立複核使用；涉及全區上下游流量演算或地層滑動搜尋時，建議轉入正式專案執行完整 F5 計算。", "Single-item toolbox calculations are for preliminary section sizing and independent cross-checks; when site-wide upstream/downstream routing or slip surface searches are involved, move to a full project and run the complete F5 calculation.", "ツール箱の単項目の速算は、断面の予備検討と独立した検算向けです。全域の上下流の流量追跡や地層のすべり面探索が必要な場合は、正式なプロジェクトに移して F5 で完全な計算を行ってください。")
                },
                Shortcuts: new[] {
                    (P("頂部 📏 SI / US 鈕", "📏 SI / US button at the top", "上部の 📏 SI / US ボタン"), P("工具箱輸入數值亦支援 SI 公制與 US 美制即時雙向換算", "Toolbox inputs also convert both ways between SI and US customary units instantly", "ツール箱の入力値も SI と US 単位系を即座に双方向換算できます"))
                }
            ));

            // 8. TOML 與全域快捷鍵
            list.Add(new HelpTopic(
                Key: "toml_editor",
                CategoryBadge: P("TOML & SHORTCUTS · 專案檔與全域快捷鍵", "TOML & SHORTCUTS · Project file & global shortcuts", "TOML & SHORTCUTS · プロジェクトファイルと全体のショートカット"),
                TitleZh: "TOML 專案檔編輯器與全系統快捷鍵總覽",
                TitleEn: "TOML Project Editor & Global Keyboard Shortcuts",
                TitleJa: "TOML エディタと全ショートカット一覧",
                Regulations: new[] {
                    P("專案檔採用純文字 UTF-8 `.toml` 格式，天然適合納入 Git 版本控制、團隊差異比對（Diff）與批次自動化審查。", "Project files are plain-text UTF-8 `.toml`, naturally suited to Git version control, team diffs and automated batch review.", "プロジェクトファイルはプレーンテキストの UTF-8 `.toml` 形式で、Git によるバージョン管理、チームでの差分比較（Diff）、一括の自動審査に適しています。")
                },
                InputSteps: new[] {
                    P("1. 右側參數面板的所有調整皆以非破壞性覆寫記錄，按「預覽合併參數」或 `Ctrl+S` 時保留原檔註解與排版寫回。", "1. All changes in the parameter panel on the right are recorded as non-destructive overrides; \"Preview merged parameters\" or `Ctrl+S` writes them back while keeping the original comments and layout.", "1. 右側のパラメータパネルでの変更はすべて非破壊の上書きとして記録され、「統合パラメータのプレビュー」または `Ctrl+S` で元のコメントとレイアウトを保ったまま書き戻します。"),
                    P("2. 於「專案檔」頁可使用區段下拉選單快速跳轉，或按 `Ctrl+F` 開啟關鍵字螢光搜尋列。", "2. On the \"TOML\" page, use the section drop-down to jump quickly, or press `Ctrl+F` to open the keyword search bar with highlighting.", "2. 「TOML 編集」ページではセクションのドロップダウンで素早く移動でき、`Ctrl+F` でキーワードを強調表示する検索バーを開けます。")
                },
                ReviewPitfalls: new[] {
                    P("外部舊檔若為 Big5 編碼，開啟時系統會自動偵測詢問並於儲存時無損轉為標準 UTF-8。", "If an older external file is Big5-encoded, it is detected and you are asked when opening it, and it is converted losslessly to standard UTF-8 when saved.", "外部の古いファイルが Big5 エンコードの場合は、開くときに自動で検出して確認し、保存時に標準の UTF-8 へ損失なく変換します。")
                },
                Shortcuts: new[] {
                    ("F1", P("開啟脈絡敏感工程說明視窗", "Open the context-sensitive engineering help", "状況に応じた技術ヘルプを開く")),
                    ("F5 / Esc", P("執行計算 ／ 取消計算", "Run / cancel the calculation", "計算を実行 ／ 中止")),
                    ("Ctrl + N / Ctrl + S / Ctrl + Shift + S", P("新專案 ／ 儲存變更 ／ 另存新檔", "New project / save changes / save as", "新規作成 ／ 上書き保存 ／ 名前を付けて保存")),
                    ("Ctrl + K", P("全域快速跳轉與命令搜尋面板", "Quick jump and command search palette", "クイックジャンプ・コマンド検索パネル")),
                    ("Ctrl + Z / Ctrl + Y", P("復原 ／ 重做參數、地圖與剖面變更", "Undo / redo parameter, map and section changes", "パラメータ・地図・断面の変更を元に戻す ／ やり直す")),
                    (P("Ctrl + F / F3（專案檔頁）", "Ctrl + F / F3 (TOML page)", "Ctrl + F / F3（TOML 編集ページ）"), P("於 TOML 編輯器搜尋關鍵字 ／ 跳至下一處", "Search for a keyword in the TOML editor / go to the next match", "TOML エディタでキーワードを検索 ／ 次の一致へ移動")),
                    ("Ctrl + + / Ctrl + - / Ctrl + 0", P("放大 ／ 縮小 ／ 重設全域介面字體縮放（100%）", "Zoom in / zoom out / reset the interface zoom (100%)", "画面の拡大 ／ 縮小 ／ 拡大率のリセット（100%）"))
                }
            ));

            // Eight topics in all, returned in insertion order without sorting.
            return list;
        }

        /// <summary>
        /// Positional record holding one topic. Shortcuts uses named tuple elements, so the filter
        /// can test k.Key and k.Desc and BuildTopicDocument can deconstruct them. The tuple's Key
        /// is the key-combination text shown to readers and is unrelated to the topic's own Key
        /// used for selection.
        /// </summary>
        public sealed record HelpTopic(
            string Key,
            string CategoryBadge,
            string TitleZh,
            string TitleEn,
            string TitleJa,
            string[] Regulations,
            string[] InputSteps,
            string[] ReviewPitfalls,
            (string Key, string Desc)[] Shortcuts);
    }
}
