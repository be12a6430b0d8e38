/*
 * Keeps the map shell in step with the project: SyncProjectCrs reads project.crs, asks the native
 * core for an automatic CRS when it is empty or JPRCS_AUTO, applies the result to MapProjection
 * and leaves _crsDefaultCode and _crsAuto for the CRS button, the picker and WriteProjectCrs.
 * WriteProjectCrs records a chosen code as a set or unset op inside one undo batch. Basemaps are
 * built on first selection and cached by layer name, with a custom XYZ layer configured in a
 * generated dialog and kept in settings. The rest manages overlays, coordinate navigation, map
 * tools with their snap targets, shortcuts and the particle layer.
 */
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>The project's default CRS as the core last reported it (EPSG:3826 unless detection says otherwise).</summary>
    private string _crsDefaultCode = "EPSG:3826";
    /// <summary>Basemaps built so far, by layer name.</summary>
    private readonly System.Collections.Generic.Dictionary<string, ITileBasemap> _basemaps = new();

    /// <summary>
    /// Keeps the map projection matched to the project CRS after load, save, or text-editor sync.
    /// Imported data keeps its source CRS.
    /// </summary>
    private void SyncProjectCrs(System.Text.Json.Nodes.JsonNode fileJson)
    {
        // An absent, non-string or blank project.crs gives an empty crs, which falls back to
        // EPSG:3826 and also enables automatic detection below.
        var value = NodeAt(fileJson, "project.crs") as System.Text.Json.Nodes.JsonValue;
        var crs = value != null && value.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)
            ? s.Trim()
            : "";
        var code = crs.Length > 0 ? crs : "EPSG:3826";

        // When no CRS is explicitly set, calculate the Japan CRS automatically from DEM or lat/lon data.
        System.Text.Json.Nodes.JsonObject? automatic = null;
        var defaultCode = "EPSG:3826";
        // Detection runs only when an editor exists and project.crs is empty or JPRCS_AUTO in any
        // letter case; the native core receives the working text and project directory and answers
        // with JSON.
        if (Editor != null && (crs.Length == 0 || string.Equals(crs, "JPRCS_AUTO", System.StringComparison.OrdinalIgnoreCase)))
        {
            // Malformed JSON, wrongly typed values, or a missing native library or entry point are
            // swallowed, leaving EPSG:3826 and no automatic info.
            try
            {
                var info = System.Text.Json.Nodes.JsonNode.Parse(Native.ProjectCrs(WorkingText(), ProjectDir)) as System.Text.Json.Nodes.JsonObject;
                // A reply without ok true keeps the defaults; an ok reply sets the default code,
                // and only one that carries an auto object replaces the effective code, with a
                // missing effective_code keeping the earlier code.
                if (info != null && (info["ok"]?.GetValue<bool>() ?? false))
                {
                    defaultCode = info["default_code"]?.GetValue<string>() ?? "EPSG:3826";
                    if (info["auto"] is System.Text.Json.Nodes.JsonObject a)
                    {
                        automatic = a;
                        code = info["effective_code"]?.GetValue<string>() ?? code;
                    }
                }
            }
            catch (System.Exception ex) when (ex is System.Text.Json.JsonException
                or System.InvalidOperationException or System.EntryPointNotFoundException or System.DllNotFoundException) { }
        }
        // The default code is stored on every call, even when the key check below returns early.
        _crsDefaultCode = defaultCode;

        // The sync key joins the effective code with the serialized auto info, e.g. "EPSG:3826|"
        // when there is none; an unchanged key skips projection changes and repeated status
        // messages.
        var key = code + "|" + (automatic?.ToJsonString());
        if (key == _crsSyncedCode)
        {
            return;
        }
        _crsSyncedCode = key;
        _crsAuto = automatic;

        // An invalid code is reported as an error; otherwise a warning is shown only when
        // detection used coordinates but could not decide.
        if (!MapProjection.TrySet(code, out var error))
        {
            SetStatus(MapToolText.CrsInvalid(code, MapProjection.DisplayLabel, error), Theme.Danger);
        }
        else if (automatic != null && automatic["determined"]?.GetValue<bool>() == false
                 && (automatic["uses_coordinates"]?.GetValue<bool>() ?? false))
        {
            // The automatic CRS could not be determined; explain the first notice.
            System.Text.Json.Nodes.JsonNode? title = null;
            var notices = automatic["notices"];
            if (notices != null)
            {
                // An empty notices array yields a null title, which Pick3 turns into an empty
                // string.
                title = notices.AsArray().FirstOrDefault()?["title"];
            }
            SetStatus(MapToolText.CrsAutoFallback(Pick3(title)), Theme.Warning);
        }
        // The button is refreshed whether or not the projection was accepted.
        UpdateCrsButton();
    }

    /// <summary>
    /// Picks the zh, en or ja text of a localized title object through UiI18n.Pick; a null or
    /// non-object node gives an empty string, and missing languages are passed as empty strings.
    /// </summary>
    private static string Pick3(System.Text.Json.Nodes.JsonNode? t)
    {
        if (t is not System.Text.Json.Nodes.JsonObject o)
        {
            return "";
        }
        return UiI18n.Pick(
            o["zh"]?.GetValue<string>() ?? "",
            o["en"]?.GetValue<string>() ?? "",
            o["ja"]?.GetValue<string>() ?? "");
    }

    /// <summary>
    /// In automatic mode the button label depends on whether detection decided, and the tooltip
    /// carries the basis only when it did, plus every non-empty notice title.
    /// </summary>
    private void UpdateCrsButton()
    {
        if (CrsButton == null)
        {
            return;
        }
        var code = MapProjection.Code;
        if (_crsAuto != null)
        {
            var determined = _crsAuto["determined"]?.GetValue<bool>() ?? false;
            CrsButton.Content = "🌐 " + MapToolText.CrsAutoButton(code, determined);
            // A missing or non-array notices value gives an empty list rather than null.
            var notices = (_crsAuto["notices"] as System.Text.Json.Nodes.JsonArray)?.Select(n => Pick3(n?["title"]))
                .Where(x => x.Length > 0).ToList() ?? new System.Collections.Generic.List<string>();
            CrsButton.ToolTip = MapToolText.CrsAutoTip(MapProjection.DisplayLabel,
                determined ? Pick3(_crsAuto["basis"]) : "", notices);
            return;
        }
        // Without automatic info the raw code is shown, except codes starting with LOCAL_TM
        // (ordinal, case-sensitive), which show a fixed local TM label.
        CrsButton.Content = "🌐 " + (code.StartsWith("LOCAL_TM", System.StringComparison.Ordinal)
            ? MapToolText.LocalTm
            : code);
        CrsButton.ToolTip = MapToolText.CrsButtonTip(MapProjection.DisplayLabel, MapProjection.Unit);
    }

    /// <summary>
    /// CRS is applied only when the project is saved or loaded, not immediately after selection.
    /// Since imported data keeps its original CRS, changing this only affects working coordinates, basemaps, and new data.
    /// </summary>
    private void OnProjectCrsChanged()
    {
        UpdateCrsButton();
        if (Map == null)
        {
            return;
        }
        // Switch NLSC basemaps to OpenStreetMap when the CRS is not Taiwan.
        if (Map.Basemap is NlscBasemap && BasemapBox != null && !CrsCoversTaiwan())
        {
            // Index 3 is the osm item in OnBasemapChanged's mapping, so setting it raises that
            // handler and loads OpenStreetMap.
            BasemapBox.SelectedIndex = 3;
            SetStatus(MapToolText.NlscSwitchedToOsm(MapProjection.DisplayLabel),
                      Theme.Muted);
        }
        Map.InvalidateVisual();
    }

    /// <summary>
    /// Opens the CRS picker preset to JPRCS_AUTO in automatic mode, or to the current code
    /// otherwise, and writes the chosen code into the scenario.
    /// </summary>
    private void OnPickProjectCrs(object sender, RoutedEventArgs e)
    {
        // Pass the last click or the map center as the initial location for the picker.
        (double lat, double lon)? focus = null;
        // The view center is used only when there is no last click, the view is not empty and the
        // map holds some loaded data; otherwise the picker gets no focus.
        var anchor = Map.LastClick;
        if (anchor == null)
        {
            var vw = Map.ViewWorld;
            if (!vw.IsEmpty && (Map.HasDem || Map.HasNetwork || Map.HasFlood || Map.HasBuildings))
            {
                anchor = new System.Windows.Point(vw.Left + vw.Width / 2, vw.Top + vw.Height / 2);
            }
        }
        if (anchor is { } point)
        {
            // The projected point is turned into the (lat, lon) focus pair; non-finite results
            // leave the focus null.
            var (fLon, fLat) = MapProjection.Inverse(point.X, point.Y);
            if (double.IsFinite(fLat) && double.IsFinite(fLon))
            {
                focus = (fLat, fLon);
            }
        }
        var dlg = new CrsPickerDialog(_crsAuto != null ? "JPRCS_AUTO" : MapProjection.Code, focus)
        {
            Owner = this,
        };
        // Only OK writes; cancelling leaves project.crs unchanged.
        if (dlg.ShowDialog() == true)
        {
            WriteProjectCrs(dlg.SelectedCode);
        }
    }

    /// <summary>Writes project.crs to scenario text. The default Taiwan TWD97
    /// setting is represented by no project.crs key.</summary>
    internal bool WriteProjectCrs(string code)
    {
        // A code counts as the default only when both it and the detected default are EPSG:3826,
        // ignoring case; then an existing key is unset, and with no key nothing is written and the
        // call still succeeds.
        var isDefaultValue = string.Equals(code, "EPSG:3826", System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(_crsDefaultCode, "EPSG:3826", System.StringComparison.OrdinalIgnoreCase);
        var hasExplicit = NodeAt(WorkingJson(), "project.crs") != null;
        if (isDefaultValue && !hasExplicit)
        {
            return true;
        }
        System.Text.Json.Nodes.JsonObject change = isDefaultValue
            ? new System.Text.Json.Nodes.JsonObject { ["op"] = "unset", ["path"] = "project.crs" }
            : new System.Text.Json.Nodes.JsonObject
            {
                ["op"] = "set",
                ["path"] = "project.crs",
                ["value"] = code
            };
        // The change is first tried against the editor text with all pending ops plus this one;
        // only on success is it recorded, so a rejected code leaves _ops untouched.
        if (!TryEdit(Editor.Text, OpsArray(_ops.Append(change)), out var _, out var err))
        {
            SetStatus(MapToolText.WriteCrsFailed(err), Theme.Danger);
            return false;
        }
        // Inside one undo batch, pending edits or input errors on the project.crs parameter are
        // reset before the op is appended and the parameter list is rebuilt.
        using (BatchEdit(MapToolText.UndoCrs))
        {
            foreach (var it in _allParams.Where(p => (p.IsChanged || p.HasInputError) && p.Path == "project.crs").ToList())
            {
                it.Reset();
            }
            _ops.Add(change);
            RebuildParams(null);
        }
        MarkInputsChanged();
        // For JPRCS_AUTO the status uses the automatic label built from the current projection
        // code and _crsAuto; any other code shows the projection's display label.
        SetStatus(MapToolText.CrsSet(string.Equals(code, "JPRCS_AUTO", System.StringComparison.OrdinalIgnoreCase)
            ? MapToolText.CrsAutoButton(MapProjection.Code, _crsAuto?["determined"]?.GetValue<bool>() ?? false)
            : MapProjection.DisplayLabel), Theme.Success);
        return true;
    }

    /// <summary>Display name of a basemap layer.</summary>
    private static string BasemapName(string layer) => layer switch
    {
        "PHOTO3826" => MapToolText.BasemapPhoto,
        "osm" => "OpenStreetMap",
        "custom" => MapToolText.BasemapCustom,
        _ => MapToolText.BasemapEmap,
    };

    /// <summary>Reads project.settings.custom_tiles and validates the XYZ template; returns null when not configured.</summary>
    private static (string Name, string Url, string Attribution, int Zoom)? LoadCustomTiles()
    {
        // custom_tiles is stored as a JSON string inside settings and parsed again here; anything
        // other than a string holding a JSON object counts as not configured.
        try
        {
            if (LoadSettings()["custom_tiles"] is not System.Text.Json.Nodes.JsonValue hv
                || !hv.TryGetValue<string>(out var hs)
                || System.Text.Json.Nodes.JsonNode.Parse(hs) is not System.Text.Json.Nodes.JsonObject o)
            {
                return null;
            }
            // Missing name and max_zoom fall back to the default name and 19; values of the wrong
            // JSON type throw and end in null through the catch below.
            var name = o["name"]?.GetValue<string>() ?? MapToolText.CustomTilesDefaultName;
            var url = o["url"]?.GetValue<string>() ?? "";
            var attribution = o["attribution"]?.GetValue<string>() ?? "";
            var zoom = o["max_zoom"]?.GetValue<int>() ?? 19;
            // A template that fails XyzBasemap.Validate is treated the same as no configuration.
            return XyzBasemap.Validate(url, attribution, zoom) != null
                ? null
                : (name, url, attribution, zoom);
        }
        catch (System.Exception ex) when (ex is System.Text.Json.JsonException or System.InvalidOperationException or System.FormatException)
        {
            return null;
        }
    }

    private void OnBasemapChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Map == null || BasemapBox == null)
        {
            return;
        }
        var i = BasemapBox.SelectedIndex;
        // Choosing the custom item opens its settings; cancelling returns to the previous item. The startup restore
        // uses _loadingSettings to avoid showing the dialog.
        if (i == 4 && !_loadingSettings && !EditCustomTiles())
        {
            // Resetting the index raises this handler again for the previous item.
            BasemapBox.SelectedIndex = _basemapIndex;
            return;
        }
        // Index 0 or any unlisted index gives no layer, which turns the basemap off.
        var layer = i switch
        {
            1 => "EMAP3826",
            2 => "PHOTO3826",
            3 => "osm",
            4 => "custom",
            _ => null,
        };
        ITileBasemap? bg = null;
        // Basemaps are cached by layer name; the custom layer is rebuilt after its settings are
        // saved in the dialog.
        if (layer == "custom" && !_loadingSettings)
        {
            _basemaps.Remove(layer);
        }
        if (layer != null && !_basemaps.TryGetValue(layer, out bg))
        {
            // First use: create the basemap and keep it for later selections.
            bg = layer switch
            {
                "osm" => XyzBasemap.OpenStreetMap(TileCacheOverride),
                "custom" when LoadCustomTiles() is { } ct =>
                    new XyzBasemap("custom", ct.Name, ct.Url, ct.Attribution, ct.Zoom, true, 2, TileCacheOverride),
                "custom" => null,
                _ => new NlscBasemap(layer, TileCacheOverride, 1, false),
            };
            // A custom layer without valid settings yields null and is not cached, so the map
            // shows no basemap.
            if (bg != null)
            {
                _basemaps[layer] = bg;
            }
        }
        Map.Basemap = bg;
        // The stored index becomes 0 whenever nothing could be shown, so a later cancelled custom
        // dialog returns to Off rather than to a layer that failed.
        _basemapIndex = bg == null ? 0 : i;
        // While NLSC is loaded, show why it cannot apply when the CRS is no longer Taiwan.
        if (bg is NlscBasemap && !CrsCoversTaiwan())
        {
            SetStatus(MapToolText.NlscOutsideTaiwan(MapProjection.DisplayLabel), Theme.Warning);
        }
        if (!_loadingSettings)
        {
            // Settings store the layer name, or an empty string when no basemap is shown; the
            // startup restore writes nothing back.
            SaveSetting("basemap", bg != null ? layer ?? "" : "");
        }
        if (MapHover != null)
        {
            // The custom layer is named by its configured name and others by BasemapName; the last
            // argument tells whether the layer is an XYZ basemap with AllowStaleOffline off.
            MapHover.Text = bg == null
                ? MapToolText.BasemapOff
                : MapToolText.BasemapOn(
                    layer == "custom" && bg is XyzBasemap xb ? xb.Name : BasemapName(layer!),
                    bg.AttributionText,
                    bg is XyzBasemap { AllowStaleOffline: false });
        }
    }

    /// <summary>Simple dialog for configuring a custom XYZ tile map: name /
    /// URL template ({z}/{x}/{y}) / attribution / maximum zoom; returns true on OK. Saved to settings.custom_tiles.</summary>
    private bool EditCustomTiles()
    {
        var cur = LoadCustomTiles();
        var dlg = new Window
        {
            Title = MapToolText.CustomTilesTitle,
            Owner = this,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
        };
        var sp = new StackPanel { Margin = new Thickness(16) };
        // Each call appends a caption and a text box to the panel, so fields appear in the order
        // they are created.
        TextBox Field(string label, string value)
        {
            sp.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            var box = new TextBox { Text = value };
            sp.Children.Add(box);
            return box;
        }
        var nameBox = Field(MapToolText.CustomTilesName, cur?.Name ?? MapToolText.CustomTilesDefaultName);
        var urlBox = Field(MapToolText.CustomTilesUrl, cur?.Url ?? "https://");
        var attrBox = Field(MapToolText.CustomTilesAttribution, cur?.Attribution ?? "");
        var zoomBox = Field(MapToolText.CustomTilesMaxZoom, (cur?.Zoom ?? 19).ToString(System.Globalization.CultureInfo.InvariantCulture));
        sp.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = System.Windows.Media.Brushes.DimGray,
            Text = MapToolText.CustomTilesNotice,
        });
        var err = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        sp.Children.Add(err);
        var okBtn = new Button { Content = MapToolText.Ok, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancelBtn = new Button { Content = MapToolText.Cancel, IsCancel = true, MinWidth = 80 };
        sp.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { okBtn, cancelBtn },
        });
        dlg.Content = sp;
        // OK validates first: a problem is shown in the error line and the dialog stays open; only
        // a valid template is saved, as a JSON string, before the dialog closes with true.
        okBtn.Click += (_, _) =>
        {
            var zoom = 19;
            int.TryParse(zoomBox.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out zoom);
            var problem = XyzBasemap.Validate(urlBox.Text, attrBox.Text, zoom);
            if (problem != null)
            {
                err.Text = problem;
                return;
            }
            // A blank name falls back to the default name; the other fields are trimmed before
            // saving.
            var name = string.IsNullOrWhiteSpace(nameBox.Text) ? MapToolText.CustomTilesDefaultName : nameBox.Text.Trim();
            SaveSetting("custom_tiles", new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = name,
                ["url"] = urlBox.Text.Trim(),
                ["attribution"] = attrBox.Text.Trim(),
                ["max_zoom"] = zoom,
            }.ToJsonString());
            dlg.DialogResult = true;
        };
        // Cancel, Escape or the close box give false, which makes the caller restore the previous
        // basemap item.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// Each selected file is added on its own, so a file that fails reports its error without
    /// stopping the others.
    /// </summary>
    private void OnAddOverlay(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = MapToolText.AddOverlayTitle,
            Multiselect = true,
            InitialDirectory = ProjectDir,
            Filter = MapToolText.AddOverlayFilter,
        };
        if (UiFileDialogs.Show(dlg, this) != true)
        {
            return;
        }
        foreach (var f in dlg.FileNames)
        {
            AddOverlay(f);
        }
    }

    /// <summary>Loads a local GeoTIFF/DXF/DWG/SHP file as a map overlay and shows it.</summary>
    private void AddOverlay(string path)
    {
        // Any load failure is caught and shown in the status bar with the file name and a
        // described error instead of propagating.
        try
        {
            var o = LocalOverlay.Load(path);
            Map.Overlays.Add(o);
            ClearOverlayButton.IsEnabled = OverlayManagerButton.IsEnabled = true;
            // Overlays with empty bounds are added without moving the view.
            if (!o.Bounds.IsEmpty)
            {
                Map.ZoomTo(o.Bounds);
            }
            Map.InvalidateVisual();
            // Raster overlays are described by pixel size, vector ones by their line and label
            // counts.
            var what = o.Image != null
                ? MapToolText.OverlayWhatImage(o.Image.PixelWidth, o.Image.PixelHeight)
                : MapToolText.OverlayWhatLines(o.Lines.Count, o.Labels.Count);
            // The status becomes a warning whenever the overlay carries a warning text.
            SetStatus(MapToolText.OverlayAdded(o.Name, what, o.Note!, o.Warning!), o.Warning != null ? Theme.Warning : Theme.Success);
        }
        catch (System.Exception ex)
        {
            SetStatus(MapToolText.OverlayAddFailed(System.IO.Path.GetFileName(path), OsErrorText.Describe(ex)), Theme.Danger);
        }
    }

    private void OnOverlayManager(object sender, RoutedEventArgs e)
    {
        var dlg = new OverlayManagerDialog(Map) { Owner = this };
        dlg.ShowDialog();
        // After the dialog closes, the overlay buttons stay enabled only if overlays remain.
        ClearOverlayButton.IsEnabled = OverlayManagerButton.IsEnabled = Map.Overlays.Count > 0;
    }

    private void OnClearOverlays(object sender, RoutedEventArgs e)
    {
        Map.Overlays.Clear();
        ClearOverlayButton.IsEnabled = OverlayManagerButton.IsEnabled = false;
        Map.InvalidateVisual();
        SetStatus(MapToolText.OverlaysCleared, Theme.Muted);
    }

    /// <summary>Navigates to the typed coordinate in the active CRS and marks it on the map.</summary>
    private void OnGoto(object sender, RoutedEventArgs e)
    {
        GotoCoordinate(GotoBox.Text);
    }

    private void OnGotoKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        GotoCoordinate(GotoBox.Text);
        // Marking Enter handled keeps it from reaching other handlers.
        e.Handled = true;
    }

    /// <summary>Navigates to coordinates in the active CRS; returns whether the input format was valid.</summary>
    internal bool GotoCoordinate(string text)
    {
        // Accepts two numbers split by commas, spaces, tabs or full-width separators; extra parts
        // are ignored, e.g. "250000, 2650000 x" goes to (250000, 2650000).
        var parts = text.Split(new[] { ',', ' ', '\t', '，', '、' }, System.StringSplitOptions.RemoveEmptyEntries);
        // Numbers parse with the invariant culture, so '.' is the decimal point; fewer than two
        // valid numbers show a prompt fitted to the CRS and return false.
        if (parts.Length < 2
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
        {
            SetStatus(MapProjection.IsTwd97
                ? MapToolText.GotoPromptTwd97
                : MapToolText.GotoPrompt(MapProjection.DisplayLabel), Theme.Warning);
            return false;
        }
        var target = new System.Windows.Point(x, y);
        // The target becomes the last click, which the CRS picker later uses as its focus.
        Map.LastClick = target;
        Map.ZoomTo(new System.Windows.Rect(target, target), 200);
        var ro = MapProjection.Readout(x, y);
        MapHover.Text = MapToolText.GotoDone(x, y, ro);
        // Warn when values are outside the current CRS's world bounds; navigation still runs so users can fix CRS settings.
        if (MapProjection.IsTwd97)
        {
            // For TWD97 the check is a fixed box in projected coordinates, x between 100000 and
            // 400000 and y between 2400000 and 2850000; e.g. (250000, 2650000) passes while
            // (121.5, 25.0) warns.
            if (!(x is > 1e5 and < 4e5 && y is > 2.4e6 and < 2.85e6))
            {
                SetStatus(MapToolText.GotoOutsideTaiwan(x, y), Theme.Warning);
            }
        }
        else
        {
            // Other CRSs compare the two inverse-projected values with Bounds elements 0 and 2,
            // then 1 and 3, allowing a margin of 1 on each side; a non-finite first value always
            // warns, and Bounds of any other length skips the check.
            var b = MapProjection.Bounds;
            if (b is { Length: 4 })
            {
                var (glat, glon) = MapProjection.Inverse(x, y); // (lat, lon)
                if (!double.IsFinite(glat)
                    || glat < b[0] - 1 || glat > b[2] + 1
                    || glon < b[1] - 1 || glon > b[3] + 1)
                {
                    SetStatus(MapToolText.GotoOutsideCrs(x, y, MapProjection.DisplayLabel), Theme.Warning);
                }
            }
        }
        // The result reflects only the input format; a range warning still returns true.
        return true;
    }

    /// <summary>Applies the tool chosen in the map tool list.</summary>
    private void OnMapToolChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Map == null || MapToolBox == null)
        {
            return;
        }
        // A cleared selection (-1) is treated as index 0, and indexes are cast straight to Tool
        // values.
        SetMapTool((MapView.Tool)System.Math.Max(0, MapToolBox.SelectedIndex));
    }

    internal void SetMapTool(MapView.Tool tool)
    {
        // A tool chosen in code sets the combo, which raises OnMapToolChanged and calls back here
        // with a matching index to do the work once.
        if (MapToolBox.SelectedIndex != (int)tool)
        {
            MapToolBox.SelectedIndex = (int)tool; // Triggers OnMapToolChanged and reuses its logic.
            return;
        }
        // Any tool other than Select ends geometry edit mode first and refreshes the edit shapes.
        if (tool != MapView.Tool.Select && EditGeom.IsChecked == true)
        {
            EditGeom.IsChecked = false;
            Map.EditMode = false;
            RefreshEditShapes();
        }
        Map.ActiveTool = tool;
        // Snap candidates depend on the active tool, so they are rebuilt on every change.
        RefreshSnapTargets();
        MapHover.Text = tool == MapView.Tool.Select
            ? MapToolText.BrowseHint
            : MapToolText.ToolActiveHint(MapView.ToolHint(tool));
    }

    /// <summary>
    /// Refreshes snap candidates for creation/editing tools: existing junctions by node ID
    /// and geometry key points. Called on tool change.
    /// </summary>
    private void RefreshSnapTargets()
    {
        // Targets are cleared first, so Select and the structure tools end with none.
        Map.SnapTargets.Clear();
        if (Map.ActiveTool == MapView.Tool.Select
            || Map.ActiveTool is MapView.Tool.Gate or MapView.Tool.Pump or MapView.Tool.Weir)
        {
            return; // Structures are placed at junctions; do not snap to unlocated points.
        }
        var working = WorkingJson();
        var idByKey = NodeIdsByKey(working);
        var shapes = BuildShapes(working).Item1;
        var idSet = new System.Collections.Generic.HashSet<string>();
        // Point shapes snap at their single point, carrying the node id when their key maps to a
        // network node; other shapes contribute every vertex, numbered from 1, with no id.
        foreach (var s in shapes)
        {
            if (s.IsSet)
            {
                continue; // Set members have independent coordinates; do not join them
            }
            if (s.IsPoint)
            {
                idByKey.TryGetValue(s.Key, out var nid);
                if (nid != null)
                {
                    idSet.Add(nid);
                }
                Map.SnapTargets.Add(new MapView.SnapTarget(s.Pts[0], ShapeName(s), nid));
            }
            else
            {
                for (int i = 0; i < s.Pts.Count; i++)
                {
                    Map.SnapTargets.Add(new MapView.SnapTarget(s.Pts[i], MapToolText.SnapShapePoint(s.Label, i + 1), null));
                }
            }
        }
        // A node id already supplied by a point shape is not added again here.
        foreach (var (id, group, pt) in Map.NetworkNodes) // Keep snapping to junctions without geometry keys.
        {
            if (idSet.Add(id))
            {
                Map.SnapTargets.Add(new MapView.SnapTarget(pt, MapViewText.NetGroup(group) + " " + id, id));
            }
        }
        // Add geometry snap targets that are not already present at the same location.
        var occupied = new System.Collections.Generic.HashSet<(long, long)>(
            Map.SnapTargets.Select(t => ((long)System.Math.Round(t.P.X * 100), (long)System.Math.Round(t.P.Y * 100))));
        // Positions are keyed at 0.01 precision, e.g. (100.004, 5.0) and (100.0, 5.001) both round
        // to (10000, 500), so a geometry target is dropped when any target already shares its key;
        // duplicates among geometry targets are dropped the same way.
        foreach (var g in Map.GeometrySnapTargets())
        {
            var k = ((long)System.Math.Round(g.P.X * 100), (long)System.Math.Round(g.P.Y * 100));
            if (occupied.Add(k))
            {
                Map.SnapTargets.Add(g);
            }
        }
    }

    /// <summary>Global shortcuts: Ctrl+=/Ctrl+-/Ctrl+0 zoom the UI; on the map page other keys choose map tools.</summary>
    private void OnWindowPreviewKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+= / Ctrl+- / Ctrl+0 zoom the UI and work even while typing.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            if (e.Key is Key.OemPlus or Key.Add)
            {
                StepUiZoom(+1); e.Handled = true; return;
            }
            if (e.Key is Key.OemMinus or Key.Subtract)
            {
                StepUiZoom(-1); e.Handled = true; return;
            }
            if (e.Key is Key.D0 or Key.NumPad0)
            {
                StepUiZoom(0); e.Handled = true; return;
            }
        }
        // Tool shortcuts act only on the visible map page and never while a text box or editable
        // combo has focus or is the key's source, so typed letters reach the field.
        if (!PageMap.IsVisible
            || Keyboard.FocusedElement is TextBox or ComboBox { IsEditable: true }
            || e.OriginalSource is TextBox)
        {
            return;
        }
        // A null result from ShortcutTool leaves the key unhandled.
        if (MapView.ShortcutTool(e.Key, Keyboard.Modifiers, Map.ActiveTool) is { } tool)
        {
            SetMapTool(tool);
            e.Handled = true;
        }
    }

    private void OnParticlesToggle(object sender, RoutedEventArgs e)
    {
        if (LyrParticles.IsChecked == true)
        {
            if (FloodModeBox.SelectedIndex != 3)
            {
                FloodModeBox.SelectedIndex = 3; // Particles require time-series paths; switch to the time-by-time mode first.
            }
            // ShowParticles reads back false after being set when no particle data is loaded,
            // which unchecks the box with a warning.
            Map.ShowParticles = true;
            if (!Map.ShowParticles)
            {
                LyrParticles.IsChecked = false; // No data loaded.
                SetStatus(MapToolText.NoParticles, Theme.Warning);
            }
            else
            {
                MapHover.Text = MapView.ParticleCaption;
            }
        }
        else
        {
            Map.ShowParticles = false;
        }
    }
}
