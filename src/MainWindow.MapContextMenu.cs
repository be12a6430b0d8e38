/*
 * Drives the map's right-click menu. The opening handler rebuilds the menu for each right-click
 * from the active tool, the world point `_ctxWorld` and a hit test at that point. It stores any
 * hit element's path and label in `ctxHitPrefix` and `ctxHitLabel`, and the element click handlers
 * read only those fields, returning early when the path is null. So they act on whatever the most
 * recent opening found. Blank-area items add points at the clicked coordinates or switch the map
 * tool, and batch items appear only when more than one prefix is multi-selected.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace HydroStudio;

/// <summary>
/// 主視窗。
/// </summary>
public partial class MainWindow
{
    // ── Map 右鍵選單：項次（MapToolText 字典） ─────────────

    /// <summary>
    /// 套用動態右鍵選單／擷取資訊項次。<see cref="MapToolText.CurrentLanguageCode"/> 變更後亦需呼叫以刷新開啟中選單。
    /// </summary>
    private void ApplyDynamicMapMenuItems()
    {
        // Headers are refreshed first, then the flood probe header is reset to its enabled text,
        // and the registered extra refresh callbacks run in list order.
        ApplyMapMenuHeaders();
        CtxFloodProbe.Header = MapToolText.CtxFloodProbe;
        foreach (var refresh in _refreshMapContextMenuExtra)
            refresh();
    }

    /// <summary>套用右鍵選單各項次的標題文字。</summary>
    private void ApplyMapMenuHeaders()
    {
        CtxEditProps.Header = MapToolText.CtxEditProps;
        CtxOpenTable.Header = MapToolText.CtxOpenTable;
        CtxCopyEl.Header = MapToolText.CtxCopy;
        CtxReverse.Header = MapToolText.CtxReverse;
        CtxZoom.Header = MapToolText.CtxZoom;
        CtxDeleteEl.Header = MapToolText.CtxDelete;
        CtxAddNode.Header = MapToolText.CtxAddNode;
        CtxAddPoint.Header = MapToolText.CtxAddPoint;
        CtxDrawLine.Header = MapToolText.CtxDrawLine;
        CtxDrawPolygon.Header = MapToolText.CtxDrawPolygon;
        CtxDrawProfile.Header = MapToolText.CtxDrawProfile;
        // Only the tooltip is set here, because the opening handler picks the flood probe header
        // from whether flood results exist.
        CtxFloodProbe.ToolTip = MapToolText.CtxFloodProbeTip;
        CtxFitAll.Header = MapToolText.CtxFitAll;
        CtxCopyCoord.Header = MapToolText.CtxCopyCoord;
    }

    private void MapContextMenu_Opening(object sender, ContextMenuEventArgs e)
    {
        // 僅在無工具或選取／編輯工具時附加元素選單；其他工具中右鍵只作畫布導航
        if (Map.ActiveTool is not (MapView.Tool.None
            or MapView.Tool.Edit or MapView.Tool.BoxSelect))
        {
            // Marking the event handled keeps the menu closed, so right-click in drawing or other
            // tools is left to canvas navigation.
            e.Handled = true;
            return;
        }

        // This clears the handled flag so the menu does open under the none, edit and box-select
        // tools.
        e.Handled = false;

        // Headers are reapplied on every opening, so a language change shows even if the dynamic
        // refresh was not called.
        ApplyMapMenuHeaders();

        // 座標
        double? demRc = Map.DemAt(_ctxWorld);
        // When no ground value exists at the point, the label is empty and the header shows only
        // easting and northing.
        string demLblRc = demRc is double dRc ? MapToolText.CtxGround(dRc) : "";
        if (coordHeader is not null)
        {
            string grid = MapProjection.Readout(_ctxWorld.X, _ctxWorld.Y);
            // For world (1234.56, 789.01) this gives "E 1234.6 N 789.0" plus any ground label. The
            // "｜" and grid text are appended only when the readout is non-empty.
            coordHeader.Header = $"📍 E {_ctxWorld.X:0.0}　N {_ctxWorld.Y:0.0}{demLblRc}" +
                (grid is { Length: > 0 } ? "｜" + grid : "");
        }

        // 命中圖元
        var ctxScreen = Map.WorldToScreen(_ctxWorld);
        // The hit test runs in screen space, so the stored world point is projected back to screen
        // coordinates first.
        var probePfx = ProbeElementAtMap(ctxScreen);

        // A non-null result deconstructs into path, label and highlight segments, while null means
        // the click landed on blank canvas.
        if (probePfx is (var hp, var hl, var hsegs))
        {
            ctxHitPrefix = hp;
            ctxHitLabel = hl;

            // 若此元素不在現有多選內，則先切換為單選（不在右鍵時影響既有多選）
            if (_multiSelectedPrefixes.Count <= 1 && _selPrefix != hp)
                SelectPrefix(hp, hl, hsegs, "地圖選取");

            // 判斷該元素是否有對應清單可看表格 / 可複製
            var elItem = _allParams.FirstOrDefault(p => p.Path == hp);
            // The table item needs both an element-kind entry and some parameter sharing its array
            // path that can open a table.
            bool hasTable = elItem is { Kind: ParamKind.Element }
                && _allParams.Any(lp => lp.ArrayPath == elItem.ArrayPath && lp.CanOpenTable);
            bool hasCopy = elItem is { CanCopy: true };
            bool hasReverse = CanReverseElementDirection(hp);
            // This is the same condition the delete handler uses to find its item, so a visible
            // delete entry always has a target.
            bool hasDelete = elItem is { Kind: ParamKind.Element } || elItem is { Deletable: true };

            elHeader.Header         = MapToolText.CtxElementHeader(hl);
            elHeader.Visibility     = Visibility.Visible;
            CtxEditProps.Visibility     = Visibility.Visible;
            CtxOpenTable.Visibility     = hasTable ? Visibility.Visible : Visibility.Collapsed;
            CtxCopyEl.Visibility        = hasCopy  ? Visibility.Visible : Visibility.Collapsed;
            CtxReverse.Visibility       = hasReverse ? Visibility.Visible : Visibility.Collapsed;
            CtxZoom.Visibility          = Visibility.Visible;
            CtxDeleteEl.Visibility      = hasDelete ? Visibility.Visible : Visibility.Collapsed;
            sepElEnd.Visibility         = Visibility.Visible;

            // 命中圖元時隱藏空白區域專用的補點／繪製項目
            foreach (var c in new Control[] { CtxAddNode, CtxAddPoint, CtxDrawLine, CtxDrawPolygon, CtxDrawProfile, sepBlankEnd })
                c.Visibility = Visibility.Collapsed;
        }
        else
        {
            // 空白區域：隱藏所有與「命中圖元」相關的項目
            ctxHitPrefix = null;
            // Clearing the hit fields makes every element click handler return without acting
            // after a blank-area opening.
            ctxHitLabel = "";
            foreach (var c in new Control[] { elHeader, CtxEditProps, CtxOpenTable, CtxCopyEl, CtxReverse, CtxZoom, CtxDeleteEl, sepElEnd })
                c.Visibility = Visibility.Collapsed;

            foreach (var c in new Control[] { CtxAddNode, CtxAddPoint, CtxDrawLine, CtxDrawPolygon, CtxDrawProfile, sepBlankEnd })
                c.Visibility = Visibility.Visible;
        }

        // 多選批次操作（如果目前有 Ctrl 多選）
        bool multi = _multiSelectedPrefixes.Count > 1;
        // Headers carry the current selection count even when the items stay hidden because the
        // count is one or zero.
        CtxBatchTable.Header = MapToolText.CtxBatchTableN(_multiSelectedPrefixes.Count);
        CtxBatchDelete.Header = MapToolText.CtxBatchDeleteN(_multiSelectedPrefixes.Count);
        CtxBatchTable.Visibility  = multi ? Visibility.Visible : Visibility.Collapsed;
        CtxBatchDelete.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        sepMultiEnd.Visibility    = multi ? Visibility.Visible : Visibility.Collapsed;

        // 淹水探查：僅在有淹水成果時可用
        CtxFloodProbe.IsEnabled = Map.HasFlood;
        // Without flood results the probe item is disabled and shows the disabled-state text.
        CtxFloodProbe.Header = Map.HasFlood ? MapToolText.CtxFloodProbe : MapToolText.CtxFloodProbeDisabled;
    }

    /// <summary>右鍵命中的元素路徑與標籤（空白處為 null／空字串）。</summary>
    private string? ctxHitPrefix;
    /// <summary>
    /// The label defaults to empty rather than null, so it can be passed straight into selection.
    /// </summary>
    private string  ctxHitLabel = "";

    private void CtxOpenProps_Click(object sender, RoutedEventArgs e)
    {
        if (ctxHitPrefix is null) return;
        // 確保屬性檢視器開啟
        if (InspectorToggle is not null && InspectorToggle.IsChecked != true)
            InspectorToggle.IsChecked = true;
        // The highlight is rebuilt from the path here because the segments from the hit test were
        // not kept.
        SelectPrefix(ctxHitPrefix, ctxHitLabel, TryBuildMapHighlightForPrefix(ctxHitPrefix), "地圖選取");
    }

    private void CtxOpenTable_Click(object sender, RoutedEventArgs e)
    {
        if (ctxHitPrefix is null) return;
        var elItem = _allParams.FirstOrDefault(p => p.Path == ctxHitPrefix && p.Kind == ParamKind.Element);
        if (elItem is null) return;
        // A negative element index passes null instead of a one-item index array.
        OpenElementTable(elItem.ArrayPath, elItem.ElementIndex >= 0 ? new[] { elItem.ElementIndex } : null);
    }

    private void CtxCopyEl_Click(object sender, RoutedEventArgs e)
    {
        if (ctxHitPrefix is null) return;
        // Only the first parameter with this path that allows copying is used.
        var copyItem = _allParams.FirstOrDefault(p => p.Path == ctxHitPrefix && p.CanCopy);
        if (copyItem is not null)
        {
            OnItemAction(copyItem, "copy");
            // Edit shapes and snap targets are refreshed after the change, so the map and snapping
            // see the new element set.
            RefreshEditShapes();
            RefreshSnapTargets();
        }
    }

    private void CtxReverseEl_Click(object sender, RoutedEventArgs e)
    {
        if (ctxHitPrefix is null) return;
        ReverseElementDirection(ctxHitPrefix);
    }

    private void CtxZoomEl_Click(object sender, RoutedEventArgs e)
    {
        if (ctxHitPrefix is null) return;
        LocateElement(ctxHitPrefix);
    }

    private void CtxDeleteEl_Click(object sender, RoutedEventArgs e)
    {
        if (ctxHitPrefix is null) return;
        var item = _allParams.FirstOrDefault(p => p.Path == ctxHitPrefix && (p.Kind == ParamKind.Element || p.Deletable));
        if (item is null) return;
        // The selection is cleared before deleting when it points at the hit element, so it does
        // not refer to a removed element.
        if (_selPrefix == ctxHitPrefix) ClearSelection();
        OnItemAction(item, "delete");
        RefreshEditShapes();
        RefreshSnapTargets();
    }

    private void CtxBatchTable_Click(object sender, RoutedEventArgs e) => OpenBatchTableForMultiSelection();
    private void CtxBatchDelete_Click(object sender, RoutedEventArgs e) => DeleteMultiSelectedElements();

    /// <summary>
    /// 在右鍵座標新增一個節點：有節點清單時直接加入該清單；否則以畫點方式套用。
    /// </summary>
    private void CtxAddNode_Click(object sender, RoutedEventArgs e)
    {
        var at = new Point(R2(_ctxWorld.X), R2(_ctxWorld.Y));
        // When a list parameter exists for the node array, the node is added there with an "at"
        // point. Otherwise it falls back to the same single-point drawing path as adding a point.
        if (_allParams.Any(p => p.Kind == ParamKind.List && p.ArrayPath == "flood2d.network.nodes"))
        {
            AddDrawnElement("flood2d.network.nodes", new() { ["at"] = Pt(at.X, at.Y) }, null);
            return;
        }
        // The point array and snap target array are parallel, one entry each, and the default snap
        // target means no snapping.
        ApplyDrawn(MapView.Tool.DrawPoint, [at], new MapView.SnapTarget[] { default });
    }

    /// <summary>於此位置以畫點方式新增一個點。</summary>
    private void CtxAddPoint_Click(object sender, RoutedEventArgs e)
    {
        var at = new Point(R2(_ctxWorld.X), R2(_ctxWorld.Y));
        // Uses the same coordinate handling and default snap target as the node fallback above.
        ApplyDrawn(MapView.Tool.DrawPoint, [at], new MapView.SnapTarget[] { default });
    }

    private void CtxDrawLine_Click(object sender, RoutedEventArgs e) =>
        SetMapTool(MapView.Tool.DrawLine);

    private void CtxDrawPolygon_Click(object sender, RoutedEventArgs e) =>
        SetMapTool(MapView.Tool.DrawPolygon);

    private void CtxDrawProfile_Click(object sender, RoutedEventArgs e) =>
        SetMapTool(MapView.Tool.Profile);

    private void CtxFloodProbe_Click(object sender, RoutedEventArgs e) =>
        ShowFloodProbeAt(_ctxWorld, openWindow: true);

    /// <summary>
    /// The fit handler is reused with a new routed-event argument and this window as sender.
    /// </summary>
    private void CtxFitAll_Click(object sender, RoutedEventArgs e) => OnMapFit(this, new RoutedEventArgs());

    private void CtxCopyCoord_Click(object sender, RoutedEventArgs e)
    {
        // The clipboard text uses two decimals, while the message names "TWD97 TM2" when that
        // projection is active and the projection code otherwise.
        string txt = $"{_ctxWorld.X:0.00}, {_ctxWorld.Y:0.00}";
        CopyTextSafe(txt, MapToolText.CoordCopied(MapProjection.IsTwd97 ? "TWD97 TM2" : MapProjection.Code, _ctxWorld.X, _ctxWorld.Y));
    }
}
