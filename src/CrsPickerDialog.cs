using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

/// <summary>
/// Project CRS picker: recommendations for a site location (core's CRS recommender) and a
/// searchable catalog. SelectedCode is set when the user applies a choice.
/// </summary>
internal sealed class CrsPickerDialog : Window
{
    private sealed record Entry(string Code, string Label, string Reason)
    {
        public override string ToString() => Reason.Length > 0
            ? $"{CrsPickerText.CrsLabel(Label)}  ({Code}) — {CrsPickerText.SuggestReason(Reason)}"
            : $"{CrsPickerText.CrsLabel(Label)}  ({Code})";
    }

    private readonly TextBox _lon = new() { Width = 110, Margin = new Thickness(4, 0, 12, 0) };
    private readonly TextBox _lat = new() { Width = 110, Margin = new Thickness(4, 0, 12, 0) };
    private readonly ListBox _suggest = new() { Height = 110, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBox _search = new() { Margin = new Thickness(0, 4, 0, 4) };
    private readonly ListBox _catalog = new() { Height = 220 };
    private readonly TextBlock _info = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly List<Entry> _all = new();
    private readonly string _current;

    public string SelectedCode { get; private set; } = "";

    public CrsPickerDialog(string currentCode, (double Lat, double Lon)? focus)
    {
        _current = currentCode;
        Title = CrsPickerText.WindowTitle;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (focus is { } f)
        {
            _lon.Text = f.Lon.ToString("0.######", CultureInfo.InvariantCulture);
            _lat.Text = f.Lat.ToString("0.######", CultureInfo.InvariantCulture);
        }

        var sp = new StackPanel { Margin = new Thickness(16) };
        sp.Children.Add(new TextBlock { Text = CrsPickerText.Disclaimer, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Muted, Margin = new Thickness(0, 0, 0, 8) });
        sp.Children.Add(new TextBlock { Text = CrsPickerText.SectionSuggest, FontWeight = FontWeights.SemiBold });
        var suggestBtn = new Button { Content = CrsPickerText.SuggestButton, Padding = new Thickness(8, 2, 8, 2) };
        suggestBtn.Click += (_, _) => Suggest();
        sp.Children.Add(new WrapPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children = { new TextBlock { Text = CrsPickerText.LonLabel }, _lon, new TextBlock { Text = CrsPickerText.LatLabel }, _lat, suggestBtn },
        });
        sp.Children.Add(_suggest);
        sp.Children.Add(new TextBlock { Text = CrsPickerText.SectionCatalog, FontWeight = FontWeights.SemiBold });
        _search.ToolTip = CrsPickerText.SearchTip;
        _search.TextChanged += (_, _) => Filter();
        sp.Children.Add(_search);
        sp.Children.Add(_catalog);
        sp.Children.Add(_info);
        _suggest.SelectionChanged += (_, _) => { if (_suggest.SelectedItem is Entry en) ShowInfo(en.Code); };
        _catalog.SelectionChanged += (_, _) => { if (_catalog.SelectedItem is Entry en) ShowInfo(en.Code); };

        var apply = new Button { Content = CrsPickerText.ApplyButton, IsDefault = true, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 3, 10, 3) };
        var reset = new Button { Content = CrsPickerText.ResetButton, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 3, 10, 3) };
        var cancel = new Button { Content = CrsPickerText.Cancel, IsCancel = true, Padding = new Thickness(10, 3, 10, 3) };
        apply.Click += (_, _) =>
        {
            var picked = (_catalog.SelectedItem ?? _suggest.SelectedItem) as Entry;
            if (picked == null) { _info.Text = CrsPickerText.CodeInvalid; return; }
            SelectedCode = picked.Code;
            DialogResult = true;
        };
        reset.Click += (_, _) => { SelectedCode = "EPSG:3826"; DialogResult = true; };
        sp.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { apply, reset, cancel },
        });
        Content = sp;
        LoadCatalog();
        ShowInfo(currentCode);
        if (focus != null) Suggest();
    }

    private static IEnumerable<Entry> Entries(JsonNode? items) =>
        (items as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(o => new Entry(Str(o, "code"), Str(o, "name") is { Length: > 0 } n ? n : Str(o, "label"), Str(o, "reason")))
            .Where(e => e.Code.Length > 0);

    private static string Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private void LoadCatalog()
    {
        try
        {
            var root = JsonNode.Parse(Native.CrsCatalog());
            if (root?["ok"]?.GetValue<bool>() != true) throw new InvalidOperationException(root?["error"]?.ToString() ?? "");
            _all.AddRange(Entries(root["items"]));
            Filter();
            _catalog.SelectedItem = _all.FirstOrDefault(e => string.Equals(e.Code, _current, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _info.Text = CrsPickerText.CatalogLoadFailed(OsErrorText.Describe(ex));
        }
    }

    private void Filter()
    {
        var q = _search.Text.Trim();
        _catalog.ItemsSource = q.Length == 0 ? _all
            : _all.Where(e => e.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Label.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void Suggest()
    {
        if (!double.TryParse(_lon.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            || !double.TryParse(_lat.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || lon is < -180 or > 180 || lat is < -90 or > 90)
        {
            _info.Text = CrsPickerText.LonLatInvalid;
            return;
        }
        try
        {
            var root = JsonNode.Parse(Native.CrsSuggest(lon, lat));
            if (root?["ok"]?.GetValue<bool>() != true) throw new InvalidOperationException(root?["error"]?.ToString() ?? "");
            _suggest.ItemsSource = Entries(root["items"]).ToList();
            if (_suggest.Items.Count > 0) _suggest.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            _info.Text = CrsPickerText.SuggestFailed(OsErrorText.Describe(ex));
        }
    }

    private void ShowInfo(string code)
    {
        try
        {
            var o = JsonNode.Parse(Native.CrsInfo(code)) as JsonObject;
            if (o?["ok"]?.GetValue<bool>() != true) { _info.Text = CrsPickerText.CodeInvalid; return; }
            var label = Str(o, "name") is { Length: > 0 } n ? n : Str(o, "label");
            var unit = Str(o, "unit") is { Length: > 0 } u && u != "m" ? CrsPickerText.UnitRegistered(u, o["unit_m"]?.ToString() ?? "") : CrsPickerText.UnitMetres;
            _info.Text = CrsPickerText.PickedInfo(!string.Equals(code, _current, StringComparison.OrdinalIgnoreCase),
                CrsPickerText.CrsLabel(label), Str(o, "code") is { Length: > 0 } c ? c : code, Str(o, "datum"), unit);
        }
        catch (Exception ex)
        {
            _info.Text = CrsPickerText.InfoFailed(OsErrorText.Describe(ex));
        }
    }
}
