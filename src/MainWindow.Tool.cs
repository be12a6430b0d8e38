/*
 * Lets the tool panel turn a tool's result into project data in two ways: by creating a new
 * project element in a JSON array matched to the tool, or by overwriting existing numeric inputs
 * with the tool's suggested values. CanCreateProjectElement decides whether an element can be
 * created and where it goes. OnToolApply uses that answer to build the apply menu, with
 * SuggestToolElementName proposing a free default name. Its click handlers hand off to
 * CreateProjectElementFromTool or ApplyToolValue. The current tool, its output mapping and the
 * working project JSON are read fresh each time OnToolApply runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HydroStudio.Contracts;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    // === 建立對應既有工程元素（工具元素化：只讀帶入，建立走既有命令）===

    // 工具是否屬於「可工具化 → 建立工程元素」的清單；回應建立項目標籤（kindLabel）
    // 與對應的工程陣列（arrayPath）。
    internal bool CanCreateProjectElement(string toolName, out string kindLabel, out string arrayPath)
    {
        // Maps a tool name to the label for the element kind and to the dotted JSON array path the
        // new element goes into. Several tools share one target: the six ditch-related tools all
        // map to swc.ditches, and four screening or record tools all map to report.custom_checks.
        switch (toolName)
        {
            case "wall":
                kindLabel = UiI18n.Pick("擋土牆", "retaining wall", "擁壁");
                arrayPath = "swc.walls";
                return true;
            case "bearing":
                kindLabel = UiI18n.Pick("條形淺基礎", "strip footing", "帯状基礎");
                arrayPath = "geotech.footings";
                return true;
            // Stacked case labels share one body, so any of these six hydraulic tools creates a
            // ditch element.
            case "drop": case "manning_flow": case "manning_size": case "manning_depth":
            case "outlet_riprap": case "steep_ditch":
                kindLabel = UiI18n.Pick("排水溝", "drainage ditch", "排水路");
                arrayPath = "swc.ditches";
                return true;
            case "culvert":                                           // 涵洞（inlet 另有 flood2d 路線）
                kindLabel = UiI18n.Pick("涵洞", "culvert", "カルバート");
                arrayPath = "swc.culverts";
                return true;
            case "check_dam": case "drop_scour":
                kindLabel = UiI18n.Pick("防砂壩", "check dam", "砂防堰堤");
                arrayPath = "swc.check_dams";
                return true;
            case "rain_fs": case "slope_bishop":
                kindLabel = UiI18n.Pick("邊坡穩定剖面", "slope stability section", "斜面安定断面");
                arrayPath = "swc.slopes";
                return true;
            case "swc_detention":
                kindLabel = UiI18n.Pick("集水區滯洪", "catchment detention", "集水域の調整池");
                arrayPath = "swc.catchments";
                return true;
            case "orifice_size":
                kindLabel = UiI18n.Pick("出流管制出水工", "runoff-control outlet", "流出抑制の放流施設");
                arrayPath = "outflow.pond.outlets";
                return true;
            case "inlet":
                kindLabel = UiI18n.Pick("道路側溝進水口節點", "roadside inlet node", "道路側溝集水ます節点");
                arrayPath = "flood2d.network.nodes";
                return true;
            case "earthwork_balance":
                kindLabel = UiI18n.Pick("土石方平衡分項", "earthwork balance item", "土量配分の内訳項目");
                arrayPath = "earthwork_balance.items";
                return true;
            case "site_water":
                kindLabel = UiI18n.Pick("基地保水設施", "site water-retention facility", "敷地保水施設");
                arrayPath = "site_water.facilities";
                return true;
            case "liquefaction":
                kindLabel = UiI18n.Pick("液化評估鑽孔", "liquefaction assessment borehole", "液状化判定ボーリング");
                arrayPath = "geotech.boreholes";
                return true;
            case "pile_lateral":
                kindLabel = UiI18n.Pick("基樁側向分析", "pile lateral analysis", "杭の水平抵抗解析");
                arrayPath = "geotech.piles";
                return true;
            case "box_culvert":
                kindLabel = UiI18n.Pick("箱涵結構配筋", "box culvert rebar design", "ボックスカルバート配筋");
                arrayPath = "swc.box_culverts";
                return true;
            case "water_tank":
                kindLabel = UiI18n.Pick("盛水構造物", "liquid-retaining structure", "水密構造物");
                arrayPath = "swc.tanks";
                return true;
            case "pile_cap":
                kindLabel = UiI18n.Pick("群樁樁帽", "pile cap", "パイルキャップ");
                arrayPath = "geotech.pile_caps";
                return true;
            case "pile_section":
                kindLabel = UiI18n.Pick("圓形基樁斷面", "circular pile section", "円形杭断面");
                arrayPath = "geotech.pile_sections";
                return true;
            case "slit_dam":
                kindLabel = UiI18n.Pick("透過型砂防壩", "open-type sabo dam", "透過型砂防堰堤");
                arrayPath = "swc.slit_dams";
                return true;
            case "bridge_scour":
                kindLabel = UiI18n.Pick("跨河橋梁", "river bridge", "河川橋梁");
                arrayPath = "swc.bridges";
                return true;
            case "counterfort":
                kindLabel = UiI18n.Pick("扶壁式擋土牆", "counterfort retaining wall", "控え壁式擁壁");
                arrayPath = "geotech.counterforts";
                return true;
            case "wall_beam":
                kindLabel = UiI18n.Pick("連續壁逐階開挖", "staged diaphragm-wall excavation", "地中連続壁の段階掘削");
                arrayPath = "geotech.wall_beams";
                return true;
            case "sewer_profile":
                kindLabel = UiI18n.Pick("下水道縱斷面管段", "sewer profile segment", "下水道縦断の管路区間");
                arrayPath = "swc.sewer_profiles";
                return true;
            case "road_design":
                kindLabel = UiI18n.Pick("道路平縱面設計", "road alignment design", "道路の平面・縦断設計");
                arrayPath = "swc.roads";
                return true;
            case "pavement_sn":
                kindLabel = UiI18n.Pick("鋪面結構數設計", "pavement structural number design", "舗装構造数（SN）設計");
                arrayPath = "swc.pavements";
                return true;
            case "tempworks":
                // The target depends on the tool's current mode input, and a null mode is treated
                // as falsework, so with no mode set the element goes to geotech.falseworks.
                var tw = ToolValue("mode") ?? "falsework";
                if (tw == "braced_cut") { kindLabel = UiI18n.Pick("內撐式開挖支撐", "braced excavation support", "切梁式掘削支保工"); arrayPath = "geotech.braced_cuts"; return true; }
                if (tw == "falsework") { kindLabel = UiI18n.Pick("模板支撐", "formwork falsework", "型枠支保工"); arrayPath = "geotech.falseworks"; return true; }
                // Any other mode leaves the switch without assigning anything and reaches the
                // shared false result below, so no create action is offered in that mode.
                break;
            case "excavation_base":
                kindLabel = UiI18n.Pick("開挖底面穩定檢核", "excavation base stability check", "掘削底面の安定照査");
                arrayPath = "geotech.excavations";
                return true;
            case "outflow_screening":
                kindLabel = UiI18n.Pick("出流管制送審判定檢核", "outflow-control screening checks", "流出抑制の提出判定の照査");
                arrayPath = "report.custom_checks";
                return true;
            case "swc_simple_declaration":
                kindLabel = UiI18n.Pick("簡易水保申報書判定檢核", "simplified SWC declaration checks", "簡易水土保持申告書の照査");
                arrayPath = "report.custom_checks";
                return true;
            case "trench_sloping_osha":
                kindLabel = UiI18n.Pick("OSHA 管溝放坡檢核", "OSHA trench sloping checks", "OSHA 掘削溝の法面勾配の照査");
                arrayPath = "report.custom_checks";
                return true;
            case "units":
                kindLabel = UiI18n.Pick("單位換算驗算紀錄", "unit conversion record", "単位換算の検算記録");
                arrayPath = "report.custom_checks";
                return true;
        }
        // Out parameters must be assigned on every path; unknown tools get empty strings and
        // false, so callers can rely on the return value alone.
        kindLabel = "";
        arrayPath = "";
        return false;
    }

    /// <summary>
    /// Builds the menu on each click. Create-element items come first when the tool maps to a
    /// project array, then one overwrite item for each parsable suggestion and each matching input
    /// path, and the menu opens at the apply button.
    /// </summary>
    private void OnToolApply(object sender, RoutedEventArgs e)
    {
        // Both a tool and its output mapping are required; without them there is nothing to create
        // or apply, and the click does nothing.
        if (_tool == null || _toolOutputDto is null) return;          // 尚未執行或該工具沒有定義輸出對應

        var menu = new ContextMenu();

        // 可建立對應工程元素的工具：以建議名稱直接建立，或自訂名稱後建立。
        if (CanCreateProjectElement(_tool.Name, out var kindLabel, out var arrPath))
        {
            // The suggested name is computed once when the menu opens and captured by both click
            // handlers, so the default item and the dialog's initial text carry the same name.
            string suggested = SuggestToolElementName(kindLabel, arrPath);
            var createHeader = new MenuItem
            {
                Header = ToolboxText.CreateAsNew(kindLabel, suggested, arrPath),
                FontWeight = FontWeights.SemiBold,
                ToolTip = ToolboxText.CreateAsNewTip
            };
            // The out result of CreateProjectElementFromTool is discarded; this handler only
            // triggers the creation.
            createHeader.Click += (_, _) => CreateProjectElementFromTool(suggested, out _);
            menu.Items.Add(createHeader);
            var custom = new MenuItem { Header = ToolboxText.CreateWithCustomName(kindLabel) };
            custom.Click += (_, _) =>
            {
                var dlg = new InputDialog(ToolboxText.CreateDialogTitle(kindLabel),
                    ToolboxText.CreateDialogPrompt(kindLabel, arrPath), suggested)
                { Owner = this };
                // Only a confirmed dialog with non-blank text creates an element, and the text is
                // trimmed first, so "  Dam 7 " becomes "Dam 7"; cancelling or clearing the box
                // changes nothing.
                if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.Value)) CreateProjectElementFromTool(dlg.Value.Trim(), out _);
            };
            menu.Items.Add(custom);
            // The divider is added only when the output lists apply targets, so a menu with only
            // create items ends without one.
            if (_toolOutputDto.Apply.Count > 0) menu.Items.Add(new Separator());
        }
        // 工具結果的單項套用仍可選目標。
        var targets = _toolOutputDto.Apply;
        if (targets.Count > 0)
        {
            // A disabled, muted item serves as a section title above the overwrite entries.
            menu.Items.Add(new MenuItem
            {
                Header = ToolboxText.OverwriteHeader, IsEnabled = false,
                Foreground = Theme.Muted
            });
            foreach (var tgt in targets)
            {
                string key = tgt.Param;
                // The target's reason text is shown when it is present, and an empty reason falls
                // back to the parameter key.
                string label = tgt.Reason.Length > 0 ? tgt.Reason : key;
                // The suggestion arrives as text; one that is not a number cannot be applied.
                if (!double.TryParse(tgt.Suggested, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) continue;
                // Each returned path is offered as its own menu item, so the user chooses which
                // occurrence to overwrite.
                var paths = ToolApplyTargets(key);
                // With no matching path the suggestion is still listed, but disabled, so the user
                // sees the value even though it has nowhere to go.
                if (paths.Count == 0)
                {
                    menu.Items.Add(new MenuItem
                    {
                        Header = ToolboxText.OverwriteMissing(label, key), IsEnabled = false
                    });
                    continue;
                }
                foreach (var ip in paths)
                {
                    var mi = new MenuItem
                    {
                        Header = ToolboxText.OverwriteItem(label, ip.Path, ip.Number is { } cur ? cur.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) : ToolboxText.ValueNotSet, v.ToString("G6", System.Globalization.CultureInfo.InvariantCulture))
                    };
                    // The handler captures this path and the parsed value v, so each item writes
                    // only to its own target.
                    string path = ip.Path;
                    mi.Click += (_, _) => ApplyToolValue(path, v);
                    menu.Items.Add(mi);
                }
            }
        }

        // Setting the placement target and IsOpen shows the menu at the button on an ordinary
        // click, with no right-click needed.
        menu.PlacementTarget = _toolApply; menu.IsOpen = true;
    }

    // 工具建立工程元素時的命名建議：元素類別 + 流水號（壩 1、壩 2…），
    // 並避開既有元素的 name／id，供「建立為新預設名稱」使用。
    private string SuggestToolElementName(string kindLabel, string arrayPath)
    {
        // Collects every trimmed, non-blank name and id already in the target array, compared
        // case-insensitively, so "dam 1" and "Dam 1" count as the same taken name.
        var root = WorkingJson(); var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If the path is missing or does not lead to an array, the set stays empty.
        if (NodeAt(root, arrayPath) is JsonArray arr)
            foreach (var el in arr)
            {
                if (el?["name"] is JsonValue vn && vn.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name)) used.Add(name.Trim());
                if (el?["id"] is JsonValue vi && vi.TryGetValue<string>(out var id) && !string.IsNullOrWhiteSpace(id)) used.Add(id.Trim());
            }
        // Set from the working project just before the prefix switch below is evaluated.
        _toolProjLang = RefNames.ContentLanguage(WorkingJson());             // 命名建議（EN → Dam 1）
        // The prefix is chosen by tool name. Tempworks also looks at the chosen array path, and
        // orifice_size looks at the current kind selection. Inlet and liquefaction use fixed text,
        // and any tool not listed, such as manning_flow, falls to the ditch prefix.
        string prefix = _tool?.Name switch
        {
            "wall" => PT("擋土牆 W", "Retaining wall W", "擁壁 W"),
            "bearing" => PT("淺基礎 F", "Strip footing F", "帯状基礎 F"),
            "box_culvert" => PT("箱涵 BC", "Box culvert BC", "ボックスカルバート BC"),
            "water_tank" => PT("盛水構造 T", "Liquid-retaining structure T", "水密構造物 T"),
            "pile_cap" => PT("樁帽 PC", "Pile cap PC", "パイルキャップ PC"),
            "pile_section" => PT("基樁斷面 PS", "Pile section PS", "杭断面 PS"),
            "slit_dam" => PT("透過型壩 SD", "Open-type dam SD", "透過型堰堤 SD"),
            "bridge_scour" => PT("跨河橋梁 BR", "River bridge BR", "河川橋梁 BR"),
            "counterfort" => PT("扶壁式擋土牆 CF", "Counterfort wall CF", "控え壁式擁壁 CF"),
            "wall_beam" => PT("擋土壁體 WB", "Retaining wall beam WB", "土留め壁 WB"),
            "sewer_profile" => PT("下水道縱斷面 SP", "Sewer profile SP", "下水道縦断 SP"),
            "road_design" => PT("道路 RD", "Road RD", "道路 RD"),
            "pavement_sn" => PT("鋪面 PV", "Pavement PV", "舗装 PV"),
            "tempworks" => arrayPath == "geotech.braced_cuts" ? PT("開挖支撐 BC", "Braced cut BC", "切梁支保工 BC") : PT("模板支撐 FW", "Falsework FW", "型枠支保工 FW"),
            "culvert" => PT("涵洞 C", "Culvert C", "カルバート C"),
            "check_dam" => PT("防砂壩 D", "Check dam D", "砂防えん堤 D"),
            "drop_scour" => PT("落差工 CD", "Drop structure CD", "落差工 CD"),
            "slope_bishop" => PT("邊坡 S", "Slope S", "斜面 S"),
            "rain_fs" => PT("暴雨邊坡 RS", "Storm slope RS", "豪雨斜面 RS"),
            "swc_detention" => PT("集水區 A", "Catchment A", "集水域 A"),
            "orifice_size" => _toolInputs.TryGetValue("kind", out var oe) && (oe.Input as System.Windows.Controls.ComboBox)?.SelectedValue as string == "weir" ? PT("溢流堰 W", "Overflow weir W", "越流堰 W") : PT("放流口 O", "Outlet O", "放流口 O"),
            "inlet" => "INL",
            "earthwork_balance" => PT("土方分項 E", "Earthwork item E", "土工項目 E"),
            "site_water" => PT("保水設施 SW", "Water-retention facility SW", "保水施設 SW"),
            "liquefaction" => "BH-",
            "pile_lateral" => PT("基樁 P", "Pile P", "杭 P"),
            "units" => PT("單位換算 U", "Unit conversion U", "単位換算 U"),
            "drop" => PT("跌水溝 D", "Drop channel D", "落差水路 D"),
            "steep_ditch" => PT("陡坡溝 S", "Steep channel S", "急勾配水路 S"),
            "outlet_riprap" => PT("出口護床溝 R", "Outlet apron channel R", "出口護床水路 R"),
            "excavation_base" => PT("開挖 EX", "Excavation EX", "掘削 EX"),
            "outflow_screening" => PT("出流管制判定 OS", "Outflow screening OS", "流出抑制判定 OS"),
            "swc_simple_declaration" => PT("簡易水保申報 SD", "Simplified SWC declaration SD", "簡易水土保持申告 SD"),
            "trench_sloping_osha" => PT("管溝放坡 T", "Trench sloping T", "掘削溝の法面 T"),
            _ => PT("排水溝 U", "Ditch U", "排水路 U")
        };
        // Numbering starts at the array's count plus one and steps past taken names. For example,
        // if the array holds "Check dam D1" and "Check dam D3", n starts at 3, 3 is taken, and the
        // result is "Check dam D4"; a missing array starts at 1.
        int n = NodeAt(root, arrayPath) is JsonArray a ? a.Count + 1 : 1;
        while (used.Contains($"{prefix}{n}")) n++;
        // Prefix and number are joined with no separator, so the inlet prefix "INL" yields "INL1".
        return $"{prefix}{n}";
    }
}
