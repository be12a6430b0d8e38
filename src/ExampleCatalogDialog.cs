/*
 * Builds a modal catalog window that finds example project files in an "examples" folder, turns
 * each into a card, and reports the user's pick back to the caller through its public properties.
 * The constructor first runs DiscoverExamples. That method walks the folder tree, keeps the files
 * that suit the current interface language, builds one ExampleCatalogItem per file from hard-coded
 * metadata or keyword detection, and sorts the list. The constructor then lays out header,
 * category chips, footer and a card area. RebuildCards reads the shared _activeCategory and search
 * box text to redraw the visible cards whenever either changes. A card's two buttons set
 * SelectedRelativePath, RunImmediately and TargetPageAfterRun before closing with DialogResult
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 工程範例專案與本機多語系快速入門的資訊型錄對話框。
/// </summary>
public sealed class ExampleCatalogDialog : Window
{
    /// <summary>
    /// Stays null until one of a card's buttons is clicked; Cancel or closing the window leaves it
    /// null, so callers should check DialogResult or null before using it.
    /// </summary>
    public string? SelectedRelativePath { get; private set; }
    /// <summary>
    /// Defaults to true, but only "Open &amp; Run" sets it to true explicitly; "Open Template Only"
    /// sets it to false.
    /// </summary>
    public bool RunImmediately { get; private set; } = true;
    /// <summary>
    /// Receives the clicked item's RecommendedPage on "Open &amp; Run", and 0 on "Open Template
    /// Only".
    /// </summary>
    public int TargetPageAfterRun { get; private set; } = 0;
    /// <summary>
    /// Exposes the list in the order DiscoverExamples sorted it, which is also the order the cards
    /// are drawn.
    /// </summary>
    public IReadOnlyList<ExampleCatalogItem> DiscoveredItems => _items;
    /// <summary>
    /// First path segment whose files are never hidden in favour of a language-folder copy, and
    /// which sorts ahead of unlisted examples.
    /// </summary>
    internal const string IntlFolder = "intl";
    private readonly List<ExampleCatalogItem> _items;
    private readonly WrapPanel _cardsPanel;
    private readonly TextBox _searchBox;
    /// <summary>
    /// The Chinese strings act as category keys throughout: they are stored in items, compared in
    /// filtering and looked up by SelectCategory. Only TranslateCategory turns them into display
    /// text. The array order must match the order of _catButtons.
    /// </summary>
    private static readonly string[] CategoryTabs = 
    { 
        "全部範例", "水保計畫", "出流管制", "二維淹水", "邊坡與擋土牆", "都會保水與土方平衡", "海外市場" 
    };

    public ExampleCatalogDialog()
    {
        Title = UiI18n.Pick("HyGeoWorks 範例專案與快速入門目錄", "HyGeoWorks Example Project & Quick-Start Catalog", "HyGeoWorks サンプルプロジェクト＆クイックスタートカタログ");
        Width = 1020;
        Height = 680;
        MinWidth = 780;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.Resources["Bg"];
        Foreground = (Brush)Application.Current.Resources["Ink"];
        FontFamily = (FontFamily)Application.Current.Resources["UiFont"];

        // Discovery must come before the UI is built, because the footer text below already embeds
        // _items.Count.
        _items = DiscoverExamples();

        var root = new DockPanel();

        // --- 頂部 Header & Search ---
        var headerBorder = new Border
        {
            Background = (Brush)Application.Current.Resources["Primary"],
            Padding = new Thickness(18, 12, 18, 12)
        };
        var headerPanel = new DockPanel();
        _searchBox = new TextBox
        {
            Width = 230,
            Padding = new Thickness(8, 5, 8, 5),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = UiI18n.Pick("搜尋案名、工程關鍵字或法規", "Search project title, engineering keywords or codes", "案件名・技術キーワード・基準で検索")
        };
        // Every keystroke redraws the whole card list. The handler can safely be attached here
        // although _cardsPanel is assigned later, because the text does not change while the
        // constructor runs.
        _searchBox.TextChanged += (_, _) => RebuildCards();

        var searchWrap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        searchWrap.Children.Add(new TextBlock
        {
            Text = UiI18n.Pick("🔍 篩選：", "🔍 Filter: ", "🔍 絞込："),
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        searchWrap.Children.Add(_searchBox);

        // In a DockPanel the last child fills the remaining space, so the search box is docked
        // right first and the title block added after it takes the rest.
        DockPanel.SetDock(searchWrap, Dock.Right);
        headerPanel.Children.Add(searchWrap);

        var headerText = new StackPanel();
        headerText.Children.Add(new TextBlock
        {
            Text = UiI18n.Pick("📚 視覺化範例專案與黃金範本目錄", "📚 Visual Example Projects & Golden Templates", "📚 分野別サンプル＆標準テンプレート一覧"),
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        headerText.Children.Add(new TextBlock
        {
            Text = UiI18n.Pick("依工程領域分類展示真實送審級範本（唯讀保護，儲存時自動引導另存新檔，不會覆蓋原始範例）。", "Categorized engineering templates with code tags (opened as read-only templates; Save prompts Save As).", "実務レベルの分野別テンプレート（読み取り専用で開くため元ファイルを汚さず安全に試算可能）。"),
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(195, 215, 233)),
            FontSize = 12,
            Margin = new Thickness(0, 3, 12, 0),
            TextWrapping = TextWrapping.Wrap
        });
        headerPanel.Children.Add(headerText);
        headerBorder.Child = headerPanel;
        DockPanel.SetDock(headerBorder, Dock.Top);
        root.Children.Add(headerBorder);

        // --- 分類 Tabs ---
        var tabBorder = new Border
        {
            Background = (Brush)Application.Current.Resources["Surface"],
            BorderBrush = (Brush)Application.Current.Resources["Line"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 8, 16, 8)
        };
        var tabPanel = new WrapPanel();
        var chipStyle = BuildCategoryChipStyle();
        foreach (string cat in CategoryTabs)
        {
            string capturedCat = cat;
            // The initial IsChecked is set before the Checked handler is attached, so the default
            // "all" chip does not trigger a rebuild here; the constructor's final RebuildCards
            // call draws the first view.
            var rb = new RadioButton
            {
                Content = TranslateCategory(cat),
                GroupName = "CatalogCategoryTabs",
                IsChecked = cat == "全部範例",
                Margin = new Thickness(0, 2, 8, 2),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = chipStyle
            };
            // Checking a chip updates the shared filter key and redraws. Unchecking the previous
            // chip in the same group needs no handler, because RebuildCards reads only
            // _activeCategory.
            rb.Checked += (_, _) =>
            {
                _activeCategory = capturedCat;
                RebuildCards();
            };
            // _catButtons is filled in the same order as CategoryTabs, which lets SelectCategory
            // map an array index straight to a button. The list is usable here because field
            // initializers run before the constructor body.
            _catButtons.Add(rb);
            tabPanel.Children.Add(rb);
        }
        tabBorder.Child = tabPanel;
        DockPanel.SetDock(tabBorder, Dock.Top);
        root.Children.Add(tabBorder);

        // --- 底部 Footer ---
        var footerBorder = new Border
        {
            Background = (Brush)Application.Current.Resources["Surface"],
            BorderBrush = (Brush)Application.Current.Resources["Line"],
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10)
        };
        var footerPanel = new DockPanel();
        var btnCancel = new Button
        {
            Content = UiI18n.Pick("取消", "Cancel", "キャンセル"),
            IsCancel = true,
            Padding = new Thickness(16, 5, 16, 5)
        };
        btnCancel.Click += (_, _) => { DialogResult = false; Close(); };
        // Docking Cancel right first leaves the count text, added last, to fill the rest of the
        // footer.
        DockPanel.SetDock(btnCancel, Dock.Right);
        footerPanel.Children.Add(btnCancel);

        footerPanel.Children.Add(new TextBlock
        {
            Text = UiI18n.Pick($"已自動探索 examples 目錄共 {_items.Count} 份專案範本。", $"Discovered {_items.Count} project templates in examples/.", $"examples フォルダから {_items.Count} 件のテンプレートを検出しました。"),
            Style = (Style)Application.Current.Resources["Caption"],
            VerticalAlignment = VerticalAlignment.Center
        });
        footerBorder.Child = footerPanel;
        DockPanel.SetDock(footerBorder, Dock.Bottom);
        root.Children.Add(footerBorder);

        // --- 範例卡片列表 ---
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(14, 10, 14, 14)
        };
        _cardsPanel = new WrapPanel();
        scroll.Content = _cardsPanel;
        // The scroll viewer is added to root last and without a dock setting, so it fills the
        // space left between header, tabs and footer.
        root.Children.Add(scroll);

        Content = root;
        // First draw of the cards, with the default "all" category and an empty search.
        RebuildCards();
    }

    /// <summary>
    /// Chooses a chip by its Chinese key, for example "出流管制", which gives index 2 and checks the
    /// third button. That raises Checked, which updates the filter and rebuilds the cards. An
    /// unknown key gives -1 and is ignored.
    /// </summary>
    internal void SelectCategory(string categoryKey)
    {
        int idx = Array.IndexOf(CategoryTabs, categoryKey);
        if (idx >= 0 && idx < _catButtons.Count)
        {
            _catButtons[idx].IsChecked = true;
        }
    }

    /// <summary>
    /// Short alias that forwards its three strings unchanged to UiI18n.Pick; it is used to keep the
    /// long metadata tables below compact.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    private readonly List<RadioButton> _catButtons = new();

    /// <summary>
    /// Current category filter key. It must be one of the CategoryTabs strings, and "全部範例" turns
    /// category filtering off.
    /// </summary>
    private string _activeCategory = "全部範例";

    /// <summary>圓角晶片 RadioButton 樣式。</summary>
    private static Style BuildCategoryChipStyle()
    {
        // Replaces the default radio-button visuals with a rounded Border. The name "Bd" is what
        // the trigger setters below target.
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetResourceReference(Border.BackgroundProperty, "Surface");
        bd.SetResourceReference(Border.BorderBrushProperty, "Line");
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        bd.SetValue(Border.PaddingProperty, new Thickness(10, 2, 10, 2));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(content);
        var template = new ControlTemplate(typeof(RadioButton)) { VisualTree = bd };
        var hover = new Trigger { Property = Control.IsMouseOverProperty, Value = true };
        // Dynamic resource references let the chip colours follow later changes to the
        // application's brush resources.
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "Bd"));
        template.Triggers.Add(hover);
        var check = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        check.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoft"), "Bd"));
        check.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Accent"), "Bd"));
        // This setter has no target name, so it sets Foreground on the RadioButton itself; the
        // ContentPresenter inherits it, which recolours the label while the chip is checked.
        check.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Primary")));
        template.Triggers.Add(check);
        var style = new Style(typeof(RadioButton));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Ink")));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 12D));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        // The null-conditional keeps the style usable without an Application instance, and the
        // focus visual is added only when that resource exists.
        var focusVisual = Application.Current?.TryFindResource("KeyboardFocus") as Style;
        if (focusVisual != null)
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, focusVisual));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }

    /// <summary>
    /// Maps a Chinese category key to its display label in three languages. Any unrecognised string
    /// is shown as is.
    /// </summary>
    private static string TranslateCategory(string zhCat)
    {
        return zhCat switch
        {
            "全部範例" => UiI18n.Pick("全部範例", "All Examples", "すべて"),
            "水保計畫" => UiI18n.Pick("水保計畫", "SWC Plans", "砂防・水土保持"),
            "出流管制" => UiI18n.Pick("出流管制", "Outflow Control", "流出抑制"),
            "二維淹水" => UiI18n.Pick("二維淹水", "2D Flood", "2D 浸水解析"),
            "邊坡與擋土牆" => UiI18n.Pick("邊坡與擋土牆", "Slope & Retaining Wall", "斜面安定・擁壁"),
            "都會保水與土方平衡" => UiI18n.Pick("都會保水與土方平衡", "Urban Retention & Earthwork", "都市保水・土量配分"),
            "海外市場" => UiI18n.Pick("海外市場", "Overseas Markets", "海外市場"),
            _ => zhCat
        };
    }

    /// <summary>
    /// Rebuilds the card list from scratch on every filter change. An item passes when the category
    /// is "all" or is among its AllCategories, and when the trimmed query is empty or occurs
    /// case-insensitively in the title, summary, relative path or any regulation tag. Location is
    /// not searched. For example, the query "MSE" with category "邊坡與擋土牆" keeps an item only if both
    /// tests pass.
    /// </summary>
    private void RebuildCards()
    {
        _cardsPanel.Children.Clear();
        string q = (_searchBox.Text ?? "").Trim();
        var visible = _items.Where(it => 
            (_activeCategory == "全部範例" || it.AllCategories.Contains(_activeCategory)) &&
            (q.Length == 0 || it.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || it.Summary.Contains(q, StringComparison.OrdinalIgnoreCase) || it.RelativePath.Contains(q, StringComparison.OrdinalIgnoreCase) || it.RegulationTags.Any(t => t.Contains(q, StringComparison.OrdinalIgnoreCase)))
        ).ToList();

        // An empty result, including the case where no examples folder was found, shows one
        // caption instead of cards.
        if (visible.Count == 0)
        {
            _cardsPanel.Children.Add(new TextBlock
            {
                Text = UiI18n.Pick("沒有符合目前分類或搜尋條件的範例專案。", "No example projects match the current filter.", "条件に一致するサンプルプロジェクトがありません。"),
                Style = (Style)Application.Current.Resources["Caption"],
                Margin = new Thickness(12, 20, 12, 20)
            });
            return;
        }

        foreach (var item in visible)
        {
            _cardsPanel.Children.Add(BuildCard(item));
        }
    }

    /// <summary>
    /// Lays out one fixed-width card: path and primary category badge, title, optional location,
    /// summary, regulation tag chips and two action buttons. The buttons capture this item through
    /// their closures.
    /// </summary>
    private Border BuildCard(ExampleCatalogItem item)
    {
        var card = new Border
        {
            Style = (Style)Application.Current.Resources["Card"],
            Width = 468,
            Margin = new Thickness(6),
            Padding = new Thickness(16, 14, 16, 14)
        };

        var panel = new StackPanel();

        // 分類區與相對路徑
        var topPanel = new DockPanel();
        topPanel.Children.Add(new TextBlock
        {
            Text = item.RelativePath,
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["Muted"],
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        // The path block is docked right so the category badge, added after it, takes the left
        // side of the row.
        DockPanel.SetDock(topPanel.Children[0], Dock.Right);

        var catBadge = new Border
        {
            Background = (Brush)Application.Current.Resources["AccentSoft"],
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        catBadge.Child = new TextBlock
        {
            Text = TranslateCategory(item.Category),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["Primary"]
        };
        topPanel.Children.Add(catBadge);
        panel.Children.Add(topPanel);

        // 標題
        panel.Children.Add(new TextBlock
        {
            Text = item.Title,
            FontSize = 14.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 3)
        });

        // 圖資位置
        if (!string.IsNullOrWhiteSpace(item.Location))
        {
            panel.Children.Add(new TextBlock
            {
                Text = "📍 " + item.Location,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Foreground = (Brush)Application.Current.Resources["Muted"],
                Margin = new Thickness(0, 0, 0, 5)
            });
        }

        // 重點摘要
        panel.Children.Add(new TextBlock
        {
            Text = item.Summary,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 8)
        });

        // 法規標籤
        var legWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var leg in item.RegulationTags)
        {
            legWrap.Children.Add(new Border
            {
                Background = (Brush)Application.Current.Resources["SurfaceAlt"],
                BorderBrush = (Brush)Application.Current.Resources["Line"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 5, 4),
                Child = new TextBlock { Text = leg, FontSize = 11, Foreground = (Brush)Application.Current.Resources["Muted"] }
            });
        }
        panel.Children.Add(legWrap);

        // 按鈕區
        var btnWrap = new WrapPanel();
        var openBtn = new Button
        {
            Content = UiI18n.Pick("▶ 開啟並立即計算", "▶ Open & Run", "▶ 開いて計算実行"),
            Style = (Style)Application.Current.Resources["PrimaryButton"],
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Records the choice with immediate calculation and the item's recommended page. Setting
        // DialogResult on a modal window also ends ShowDialog; Close follows it.
        openBtn.Click += (_, _) =>
        {
            SelectedRelativePath = item.RelativePath;
            RunImmediately = true;
            TargetPageAfterRun = item.RecommendedPage;
            DialogResult = true;
            Close();
        };

        var viewOnlyBtn = new Button
        {
            Content = UiI18n.Pick("📂 僅開啟範本檢視參數", "📂 Open Template Only", "📂 パラメータのみ開く"),
            Padding = new Thickness(10, 5, 10, 5)
        };
        // Same selection path, but it asks the caller to open without running and resets the
        // target page to 0.
        viewOnlyBtn.Click += (_, _) =>
        {
            SelectedRelativePath = item.RelativePath;
            RunImmediately = false;
            TargetPageAfterRun = 0;
            DialogResult = true;
            Close();
        };

        btnWrap.Children.Add(openBtn);
        btnWrap.Children.Add(viewOnlyBtn);
        panel.Children.Add(btnWrap);

        card.Child = panel;
        return card;
    }

    /// <summary>
    /// Searches upward for a child folder named "examples", starting from the application base
    /// directory and then from the working directory. The first match wins, so a closer folder
    /// hides one higher up. For example, a base directory of a/b/bin finds a/b/examples before
    /// a/examples. It returns null when neither ancestry has one.
    /// </summary>
    private static string? FindExamplesRootDirectory()
    {
        string[] starts = [AppContext.BaseDirectory, Environment.CurrentDirectory];
        foreach (string start in starts)
        {
            var dir = new DirectoryInfo(start);
            while (dir != null)
            {
                string examples = Path.Combine(dir.FullName, "examples");
                if (Directory.Exists(examples)) return examples;
                dir = dir.Parent;
            }
        }
        return null;
    }

    /// <summary>語言層目錄（考題快速入門）；對應 <see cref="UiI18n"/> 的介面語系。</summary>
    internal static string ExampleLanguageFolder =>
        UiI18n.IsEn ? "en" : UiI18n.IsJa ? "ja" : "";

    /// <summary>
    /// Only "en" and "ja" count as language folders, in any letter case.
    /// </summary>
    internal static bool IsLanguageFolder(string first) =>
        string.Equals(first, "en", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(first, "ja", StringComparison.OrdinalIgnoreCase);

    /// <summary>去掉語言層前綴，供 <see cref="ExampleText"/> 取得基準專案的正體中文內文。</summary>
    internal static string BaseExampleRel(string rel)
    {
        // Strips one leading language segment. "en/swc_demo.toml" becomes "swc_demo.toml", while
        // "intl/x.toml", "swc_demo.toml" (no slash) and "/x.toml" (slash at index 0) come back
        // unchanged.
        int slash = rel.IndexOf('/');
        if (slash <= 0) return rel;
        if (!IsLanguageFolder(rel[..slash])) return rel;
        return rel[(slash + 1)..];
    }

    /// <summary>
    /// Returns an empty list when no examples folder exists. Otherwise it walks every .toml file
    /// below it, sorted by path, with relative paths normalised to forward slashes, so the lookups
    /// and comparisons below work the same on any separator style.
    /// </summary>
    private static List<ExampleCatalogItem> DiscoverExamples()
    {
        var result = new List<ExampleCatalogItem>();
        string? exDir = FindExamplesRootDirectory();
        if (exDir == null) return result;

        var allFiles = Directory.EnumerateFiles(exDir, "*.toml", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => (Rel: Path.GetRelativePath(exDir, f).Replace('\\', '/'), Full: f))
            .ToList();

        // Case-insensitive set of every relative path. It is used to tell whether a
        // language-folder copy of a base file exists.
        var fileSet = new HashSet<string>(allFiles.Select(f => f.Rel), StringComparer.OrdinalIgnoreCase);
        string langFolder = ExampleLanguageFolder;

        foreach (var (rel, fullPath) in allFiles)
        {
            // First path segment, or empty for files directly in the examples folder. Folders
            // ending in "_out" are skipped wholesale.
            string first = rel.Contains('/') ? rel[..rel.IndexOf('/')] : "";
            if (first.EndsWith("_out", StringComparison.OrdinalIgnoreCase)) continue;

            // 快速入門目錄：語言層底下即為範例（intl/考題分組）
            if (IsLanguageFolder(first))
            {
                // Language-folder files are kept only for the current interface language. For
                // example, with English active, "ja/x.toml" is dropped and "en/x.toml" is kept.
                if (!string.Equals(first, langFolder, StringComparison.OrdinalIgnoreCase))
                    continue;
            }
            else
            {
                if (!string.Equals(first, IntlFolder, StringComparison.OrdinalIgnoreCase))
                {
                    // 若有語言層的同名檔，優先只列出語言層版本（避免重複）
                    if (langFolder.Length > 0 && fileSet.Contains(langFolder + "/" + rel))
                        continue;
                }
            }

            result.Add(BuildCatalogItem(rel, fullPath));
        }

        // Base-relative paths of examples that are listed first, in this order, in every language.
        string[] priorityOrder = 
        {
            "swc_demo.toml",
            "outflow_demo.toml",
            "flood_demo/flood_demo.toml",
            "geotech_demo.toml",
            "solar_farm_hillside.toml",
            "camping_resort_swc.toml",
            "urban_redevelopment_02ha.toml",
            "w_features_demo.toml"
        };

        // Sort key: the priority index (0–7) of the item's base path, 50 for items under intl/,
        // and 100 for all others; ties are broken by relative path. For example,
        // "en/outflow_demo.toml" reduces to "outflow_demo.toml" and gets key 1, placing it right
        // after the SWC demo.
        return result
            .OrderBy(it => {
                string baseRel = BaseExampleRel(it.RelativePath);
                int idx = Array.FindIndex(priorityOrder, p => string.Equals(p, baseRel, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) return idx;
                return baseRel.StartsWith("intl/", StringComparison.OrdinalIgnoreCase) ? 50 : 100;
            })
            .ThenBy(it => it.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds one catalog entry. It reads the file text, extracts name, location and note, and lets
    /// ExampleText adjust each one by the language-neutral base path. An intl card is used when
    /// IntlExampleCards supplies one; otherwise a known base path gets hand-written metadata and
    /// any other path falls back to keyword classification.
    /// </summary>
    private static ExampleCatalogItem BuildCatalogItem(string rel, string fullPath)
    {
        string text = "";
        // A read failure leaves text empty. The title then falls back to the file name, location
        // and note become empty strings, and auto-classification sees no keywords.
        try { text = File.ReadAllText(fullPath); } catch { }

        string baseRel = BaseExampleRel(rel);
        string name = ExampleText.Title(baseRel, (ExtractTomlString(text, "name") ?? Path.GetFileNameWithoutExtension(rel)));
        string loc = ExampleText.Location(baseRel, (ExtractTomlString(text, "location") ?? ""));
        string note = ExampleText.Note(baseRel, (ExtractTomlString(text, "note") ?? ""));

        var intl = IntlExampleCards.TryBuild(rel, fullPath, name, loc);
        if (intl != null)
            return intl;

        // Matching is on the lower-cased base path, so "en/SWC_Demo.toml" still picks the
        // "swc_demo.toml" entry. In every entry here the first element of AllCategories equals
        // Category, and the final integer becomes RecommendedPage.
        return baseRel.ToLowerInvariant() switch
        {
            "swc_demo.toml" => new ExampleCatalogItem(rel, fullPath, "水保計畫", new[] { "水保計畫", "邊坡與擋土牆" }, name, loc, P("涵蓋山坡地集水區合理化洪峰、U 型排水溝、滯洪沉砂池、圓弧滑動邊坡穩定、懸臂式擋土牆與野溪防砂壩壩體安定完整檢核。", "Covers the full set of checks: rational peak flow for a hillside catchment, U-ditches, a detention-sediment basin, circular slip slope stability, a cantilever retaining wall and check dam body stability in a mountain stream.", "山地集水域の合理式によるピーク流量、U 型側溝、調整池兼沈砂池、円弧すべりの斜面安定、片持ち式擁壁、渓流の砂防堰堤の堤体安定の照査を一通り網羅しています。"), new[] { P("水土保持技術規範 §16–21", "SWC Technical Regulations (水土保持技術規範) §16–21", "『水土保持技術規範』§16–21"), P("排水溝 §85–94", "Drainage ditches §85–94", "排水路 §85–94"), P("邊坡穩定 §69–72", "Slope stability §69–72", "斜面の安定 §69–72"), P("擋土牆 §120", "Retaining walls §120", "擁壁 §120"), P("防砂壩安定", "Check dam stability", "砂防堰堤の安定") }, 3),
            "camping_resort_swc.toml" => new ExampleCatalogItem(rel, fullPath, "水保計畫", new[] { "水保計畫", "邊坡與擋土牆" }, name, loc, P("1 公頃以下山坡地露營場申請合法化水土保持計畫黃金範本：低衝擊階梯營位、生態蛇籠護岸、截水溝與滯洪沉砂池及 A3 簽證圖。", "Golden template for an SWC plan to legalize a hillside campsite under 1 ha: low-impact terraced pitches, ecological gabion bank protection, interceptor ditches, a detention-sediment basin and A3 certified drawings.", "1 ha 未満の山地キャンプ場の合法化を申請する水土保持計画の標準テンプレート：低負荷の階段状サイト、生態に配慮したふとんかご護岸、截水溝、調整池兼沈砂池、A3 の認証図面。"), new[] { P("山坡地露營場水保計畫", "Hillside campsite SWC plan", "山地キャンプ場の水土保持計画"), P("蛇籠生態護坡", "Ecological gabion slope protection", "ふとんかごによる生態護岸"), P("滯洪沉砂池", "Detention-sediment basin", "調整池兼沈砂池"), P("CNS A3 簽證圖框", "CNS A3 certified drawing frame", "CNS A3 の認証図枠") }, 4),
            "solar_farm_hillside.toml" => new ExampleCatalogItem(rel, fullPath, "水保計畫", new[] { "水保計畫", "邊坡與擋土牆" }, name, loc, P("2 公頃以上山坡地地面型太陽能光電案場範本：整合光電板陣列整地、雙槽式滯洪沉砂池、懸臂式擋土牆、防砂壩與 3D 視覺化場景。", "Template for a ground-mounted solar PV site on hillside land over 2 ha: PV array grading, a twin-cell detention-sediment basin, cantilever retaining walls, a check dam and a 3D visualization scene.", "2 ha 以上の山地での野立て太陽光発電のテンプレート：パネルアレイの造成、2 槽式の調整池兼沈砂池、片持ち式擁壁、砂防堰堤、3D 可視化シーンを統合しています。"), new[] { P("地面型光電水保計畫", "Ground-mounted PV SWC plan", "野立て太陽光の水土保持計画"), P("雙槽滯洪沉砂", "Twin-cell detention-sediment", "2 槽式の調整池兼沈砂池"), P("懸臂擋土牆 §120", "Cantilever retaining wall §120", "片持ち式擁壁 §120"), P("3D 光電陣列場景", "3D PV array scene", "3D の太陽光アレイシーン") }, 4),
            "outflow_demo.toml" => new ExampleCatalogItem(rel, fullPath, "出流管制", new[] { "出流管制" }, name, loc, P("開發基地出流管制標準計畫範例：Horner 交替區塊法設計雨型、池水位逐步演算、放流孔口管徑自動反算與多方案比較。", "Standard runoff control plan example for a development site: Horner alternating block design hyetograph, step-by-step pond level routing, automatic outlet orifice sizing and multi-scenario comparison.", "開発敷地の流出抑制計画の標準例：Horner 式の交互ブロック法による設計降雨波形、池の水位の逐次追跡、放流オリフィス径の自動逆算、複数ケースの比較。"), new[] { P("出流管制辦法第 12–14 點", "Runoff control regulations (出流管制辦法), Points 12–14", "『出流管制辦法』第 12–14 点"), P("2～100 年重現期削峰", "2- to 100-year peak reduction", "2～100 年再現期間のピークカット"), P("孔口管徑自動反算", "Automatic orifice sizing", "オリフィス径の自動逆算"), P("方案比較與敏感度", "Scenarios and sensitivity", "ケース比較と感度") }, 1),
            "flood_demo/flood_demo.toml" => new ExampleCatalogItem(rel, fullPath, "二維淹水", new[] { "二維淹水", "出流管制" }, name, loc, P("二維淺水波地表淹水耦合一維雨水下水道管網與抽水站運作，支援建築物阻水效應、斷面流量線與開發前後最大水深差檢核。", "2D shallow-water surface flooding coupled with a 1D storm sewer network and pump station operation, with building blockage effects, flux lines and a check of the maximum depth difference before and after development.", "2 次元浅水方程式による地表浸水と 1 次元の雨水管渠網・ポンプ場の運転を連成し、建物の阻水効果、断面流量線、開発前後の最大水深差の照査に対応しています。"), new[] { P("2D 淺水波地表淹水", "2D shallow-water surface flooding", "2 次元浅水方程式による地表浸水"), P("1D 雨水下水道管網", "1D storm sewer network", "1 次元の雨水管渠網"), P("抽水站啟閉控制", "Pump station on/off control", "ポンプ場の起動停止制御"), P("開發前後水深差 Δh", "Depth difference Δh before and after development", "開発前後の水深差 Δh") }, 2),
            "geotech_demo.toml" => new ExampleCatalogItem(rel, fullPath, "邊坡與擋土牆", new[] { "邊坡與擋土牆" }, name, loc, P("臺北盆地大地工程綜合範例：SPT-N 四法土壤液化潛能評估（HBF／NCEER／JRA／耐震規範）、單樁與群樁承載及擋土壁深開挖穩定。", "Comprehensive Taipei Basin geotechnical example: liquefaction potential by four SPT-N methods (HBF / NCEER / JRA / seismic code), single and group pile capacity, and stability of a deep excavation with retaining walls.", "台北盆地の地盤工学の総合例：SPT-N による 4 手法（HBF／NCEER／JRA／耐震基準）の液状化危険度評価、単杭・群杭の支持力、山留め壁による深掘削の安定。"), new[] { P("建築物基礎構造設計規範", "Building Foundation Structural Design Code (建築物基礎構造設計規範)", "『建築物基礎構造設計規範』"), P("四法土壤液化評估", "Four-method liquefaction assessment", "4 手法による液状化評価"), P("單樁與群樁基礎", "Single and group pile foundations", "単杭・群杭の基礎"), P("擋土式深開挖", "Retained deep excavation", "山留め式の深掘削") }, 5),
            "urban_redevelopment_02ha.toml" => new ExampleCatalogItem(rel, fullPath, "都會保水與土方平衡", new[] { "都會保水與土方平衡", "出流管制" }, name, loc, P("因應都市開發 0.2 公頃新制：整合地下筏基滯洪池孔口自動反算、透水鋪面與生物滯留單元（LID 低衝擊開發）保水檢核。", "For the new 0.2 ha rule for urban development: automatic orifice sizing for an underground raft-foundation detention tank, plus retention checks for permeable pavement and bioretention cells (LID, low-impact development).", "都市開発の 0.2 ha 新制度に対応：地下のべた基礎調整池のオリフィス自動逆算、透水性舗装と生物滞留施設（LID 低影響開発）の保水照査を統合しています。"), new[] { P("水利署 0.2 ha 出流新制", "WRA 0.2 ha runoff control rule", "水利署の 0.2 ha 流出抑制の新制度"), P("地下筏基滯洪池", "Underground raft-foundation detention tank", "地下のべた基礎調整池"), P("LID 透水鋪面與雨水花園", "LID permeable pavement and rain gardens", "LID の透水性舗装とレインガーデン"), P("建築基地保水", "Building site water retention", "建築敷地の保水") }, 1),
            "w_features_demo.toml" => new ExampleCatalogItem(rel, fullPath, "都會保水與土方平衡", new[] { "都會保水與土方平衡", "邊坡與擋土牆" }, name, loc, P("進階工程元件綜合示範：全基地土石方挖填平衡、建築基地保水指標、暴雨入滲瞬態邊坡 FS(t)、加勁擋土牆（MSE）、蛇籠與涵洞水理。", "Combined demo of advanced elements: site-wide cut and fill balance, building site water retention index, transient storm infiltration slope FS(t), reinforced retaining walls (MSE), gabions and culvert hydraulics.", "高度な要素の総合サンプル：敷地全体の切盛土量バランス、建築敷地の保水指標、豪雨浸透による斜面の過渡的な FS(t)、補強土擁壁（MSE）、ふとんかご、カルバートの水理。"), new[] { P("全基地土石方平衡", "Site-wide earthwork balance", "敷地全体の土量バランス"), P("建築基地保水指標", "Building site water retention index", "建築敷地の保水指標"), P("MSE 加勁擋土牆", "MSE reinforced retaining wall", "MSE 補強土による擁壁"), P("暴雨入滲瞬態邊坡", "Transient storm infiltration slope", "豪雨浸透による過渡的な斜面"), P("國際規範對照", "Foreign code comparison", "海外基準との比較") }, 0),
            _ => AutoClassifyExample(rel, fullPath, text, name, loc, note)
        };
    }

    /// <summary>
    /// Infers categories, tags and a recommended page by plain, case-sensitive substring tests on
    /// the raw TOML text. The page comes from the first match in the order flood (2), outflow (1),
    /// then slope or geotech (3); otherwise it stays 0. For example, a file that contains both
    /// "[outflow" and "[swc" gets categories ["水保計畫", "出流管制"] and page 1.
    /// </summary>
    private static ExampleCatalogItem AutoClassifyExample(string rel, string fullPath, string text, string name, string loc, string note)
    {
        var cats = new List<string>();
        var regs = new List<string>();
        int recPage = 0;

        if (text.Contains("[flood2d", StringComparison.Ordinal))
        {
            cats.Add("二維淹水");
            regs.Add(P("2D 地表淹水模擬", "2D surface flood simulation", "2 次元の地表浸水シミュレーション"));
            recPage = 2;
        }
        if (text.Contains("[outflow", StringComparison.Ordinal))
        {
            cats.Add("出流管制");
            regs.Add(P("出流管制滯洪檢核", "Runoff control detention check", "流出抑制の調整池の照査"));
            if (recPage == 0) recPage = 1;
        }
        if (text.Contains("site_retention", StringComparison.Ordinal) || text.Contains("earthwork", StringComparison.Ordinal))
        {
            cats.Add("都會保水與土方平衡");
            regs.Add(P("基地保水與土方平衡", "Site water retention and earthwork balance", "敷地の保水と土量バランス"));
        }
        // "[[swc.slopes]]" also contains "[swc", so such a file is listed under both the slope
        // category and the SWC category below.
        if (text.Contains("[geotech", StringComparison.Ordinal) || text.Contains("[[swc.slopes]]", StringComparison.Ordinal) || text.Contains("walls", StringComparison.Ordinal))
        {
            cats.Add("邊坡與擋土牆");
            regs.Add(P("邊坡擋土與大地檢核", "Slope, retaining and geotechnical checks", "斜面・擁壁・地盤の照査"));
            if (recPage == 0) recPage = 3;
        }
        if (text.Contains("[swc", StringComparison.Ordinal))
        {
            // The SWC category is inserted at the front, so whenever "[swc" is present it becomes
            // the primary category shown on the badge.
            cats.Insert(0, "水保計畫");
            regs.Add(P("水土保持技術規範", "SWC Technical Regulations (水土保持技術規範)", "『水土保持技術規範』"));
        }

        // Defaults keep every item with at least one category and one tag. A file matching no
        // keyword is filed under the SWC category with a generic tag.
        if (cats.Count == 0) cats.Add("水保計畫");
        if (regs.Count == 0) regs.Add(P("工程整合計算", "Integrated engineering calculation", "工学の統合計算"));

        // The file's own note is preferred as the summary; a generic hint is used only when the
        // note is empty or whitespace.
        string summary = !string.IsNullOrWhiteSpace(note) ? note : UiI18n.Pick("專案範本檔，點擊開啟後可檢視完整參數並執行 F5 計算。", "Project template file; open to inspect parameters and run calculation.", "プロジェクトテンプレートファイル。");

        return new ExampleCatalogItem(rel, fullPath, cats[0], cats.Distinct().ToArray(), name, loc, summary, regs.ToArray(), recPage);
    }

    private static string? ExtractTomlString(string toml, string key)
    {
        // Multiline regex that finds the first line, in file order, of the form key = "value",
        // with optional leading whitespace, whatever TOML table the line sits in. The key is
        // escaped so it is matched literally, and the value stops at the next double quote. The
        // captured value is trimmed; null means no match, which lets callers use ?? fallbacks.
        var match = System.Text.RegularExpressions.Regex.Match(toml, @"(?m)^\s*" + System.Text.RegularExpressions.Regex.Escape(key) + @"\s*=\s*""([^""]*)""");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Immutable card data. RelativePath uses forward slashes relative to the examples folder and
    /// is what the dialog hands back to the caller. Category is the primary key shown on the badge,
    /// and AllCategories drives the tab filter. RecommendedPage is passed through as
    /// TargetPageAfterRun.
    /// </summary>
    public sealed record ExampleCatalogItem(
        string RelativePath,
        string FullPath,
        string Category,
        string[] AllCategories,
        string Title,
        string Location,
        string Summary,
        string[] RegulationTags,
        int RecommendedPage);
}
