/*
 * Turns a sampled terrain profile into a simplified, strictly increasing list of section points
 * and lets the user pick which ParamItem receives them. Edits to start x, tolerance or the reverse
 * box, and a change of target, rerun Preview, which calls Compute and shows counts and ranges.
 * Compute sets Target and Points; Ok closes with DialogResult true only after Compute succeeds,
 * leaving both properties set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

internal sealed partial class ProfileToSectionDialog : Window
{
    /// <summary>
    /// Parallel sample arrays zipped by position, horizontal positions in _d and elevations in _z,
    /// where NaN marks a sample outside the DEM.
    /// </summary>
    private readonly double[] _d; private readonly double[] _z;
    /// <summary>
    /// Indexed by _list.SelectedIndex, so its order must match the rows of _list.
    /// </summary>
    private readonly List<ParamItem> _targets;
    private readonly ListBox _list;
    private readonly TextBox _x0;
    private readonly TextBox _tol;
    private readonly CheckBox _rev;
    private readonly TextBlock _info;

    public ParamItem? Target { get; private set; }
    public List<Point>? Points { get; private set; }

    /// <summary>預設起點 x＝所選目標縱斷首列的原 x（無則 0）。</summary>
    private string DefaultX0()
    {
        var t = _list.SelectedIndex >= 0 ? _targets[_list.SelectedIndex] : null;
        // Falls back to "0" when nothing is selected or the target has no rows; otherwise, for
        // example, 12.34567 becomes "12.346".
        return (t != null && t.Rows.Count > 0) ? t.Rows[0].X.ToString("0.###", CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>依目前設定計算出 (x,y)；失敗則回錯誤訊息。</summary>
    private bool Compute(out string error)
    {
        error = "";
        // Target is set before the input checks, so on a later error it still shows the selection
        // while Points keeps its earlier value.
        Target = _list.SelectedIndex >= 0 ? _targets[_list.SelectedIndex] : null;
        if (Target == null) { error = UiI18n.Pick("請選擇寫入目標", "Select a target", "書き込み先を選択してください"); return false; }
        if (!double.TryParse(_x0.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double x0)) { error = UiI18n.Pick("起點 x 需為數值", "Start x must be a number", "始点 x は数値で入力してください"); return false; }
        // A tolerance of 0 is allowed and keeps every point that lies off its chord.
        if (!double.TryParse(_tol.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double tol) || tol < 0) { error = UiI18n.Pick("簡化容許誤差需為非負數值", "Simplification tolerance must be a non-negative number", "簡略化の許容誤差は 0 以上の数値で入力してください"); return false; }
        Points = ProfilePoints(_d, _z, tol, _rev.IsChecked == true, x0);
        // Fewer than two points remain when NaN filtering or the removal of repeated x leaves too
        // few.
        if (Points.Count < 2) { error = UiI18n.Pick("剖面於 DEM 範圍內之點不足兩點", "Fewer than two profile points lie within the DEM", "DEM 範囲内の縦断点が 2 点未満です"); return false; }
        return true;
    }

    private void Preview()
    {
        _info.Foreground = Theme.Muted;
        // The muted colour is reset on every preview, so a danger colour set by Ok clears on the
        // next edit.
        _info.Text = !Compute(out var err)
            ? err
            : UiI18n.Pick(
                $"剖面 {_d.Length} 個取樣點 → 簡化後 {Points!.Count} 點；x {Points![0].X:0.00}～{Points![^1].X:0.00} m、高程 {Points.Min(p => p.Y):0.00}～{Points.Max(p => p.Y):0.00} m",
                $"{_d.Length} profile samples → {Points!.Count} points after simplification; x {Points![0].X:0.00}–{Points![^1].X:0.00} m, elevation {Points.Min(p => p.Y):0.00}–{Points.Max(p => p.Y):0.00} m",
                $"縦断の取得点 {_d.Length} 点 → 簡略化後 {Points!.Count} 点；x {Points![0].X:0.00}～{Points![^1].X:0.00} m、標高 {Points.Min(p => p.Y):0.00}～{Points.Max(p => p.Y):0.00} m")
              + (_z.Any(double.IsNaN) ? UiI18n.Pick("；DEM 範圍外之取樣點已略去", "; samples outside the DEM were skipped", "；DEM 範囲外の取得点は除外しました") : "");
    }

    internal static List<Point> ProfilePoints(double[] d, double[] z, double tol, bool reverse, double x0)
    {
        // 丟掉 DEM 範圍外（NaN）的取樣點，且 x 必須有效
        var pts = d.Zip(z, (a, b) => new Point(a, b)).Where(p => !double.IsNaN(p.Y) && !double.IsNaN(p.X)).ToList();
        if (pts.Count < 2) return pts;
        // Mirrors x about the last sample and reverses the order, so x still rises: x 0, 10, 30
        // becomes 0, 20, 30.
        if (reverse) { var len = pts[^1].X; pts = pts.Select(p => new Point(len - p.X, p.Y)).Reverse().ToList(); }

        var keep = new bool[pts.Count];
        // Both endpoints are always kept; RDP only decides which interior points to keep.
        keep[0] = keep[^1] = true;
        void Rdp(int a, int b)                       // Ramer–Douglas–Peucker
        {
            if (b <= a + 1) return;
            var A = pts[a]; var B = pts[b];
            double best = -1; int bi = -1;
            // When A and B nearly coincide, the chord has no direction, so the distance to A is
            // used instead.
            double dx = B.X - A.X, dy = B.Y - A.Y, norm = System.Math.Sqrt(dx * dx + dy * dy);
            for (int i = a + 1; i < b; i++)
            {
                var P = pts[i];
                double d = norm < 1e-12
                    ? (P - A).Length
                    : System.Math.Abs(dx * (A.Y - P.Y) - (A.X - P.X) * dy) / norm;
                if (d > best) { best = d; bi = i; }
            }
            // Only a distance strictly above tol keeps the farthest point, after which both halves
            // are split again.
            if (best > tol) { keep[bi] = true; Rdp(a, bi); Rdp(bi, b); }
        }
        Rdp(0, pts.Count - 1);

        double s = pts[0].X;
        // Shifts x so the first kept point lands on x0 and rounds to 2 decimals: with s 5 and x0
        // 100, x 17.456 becomes 112.46.
        var outp = pts.Where((p, i) => keep[i])
                      .Select(p => new Point(System.Math.Round(p.X - s + x0, 2), System.Math.Round(p.Y, 2))).ToList();
        // 去重、確保 x 嚴格遞增
        return outp.Where((p, i) => i == 0 || p.X > outp[i - 1].X).ToList();
    }

    /// <summary>
    /// Start x returns to the new target's first-row x before the preview is rebuilt.
    /// </summary>
    private void Reset(object? s, SelectionChangedEventArgs e) { _x0.Text = DefaultX0(); Preview(); }

    private static void HelpRow(int r, string label, FrameworkElement c, Grid grid)
    {
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 3) };
        // Row r holds the label in column 0 and the control in column 1.
        Grid.SetRow(l, r); Grid.SetRow(c, r); Grid.SetColumn(c, 1);
        c.HorizontalAlignment = HorizontalAlignment.Left; c.Margin = new Thickness(0, 3, 0, 3);
        grid.Children.Add(l); grid.Children.Add(c);
    }

    /// <summary>
    /// Setting DialogResult to true closes the window; on failure the error is shown in the danger
    /// colour and the dialog stays open.
    /// </summary>
    private void Ok(object? sender, RoutedEventArgs e)
    {
        if (Compute(out var err))
        {
            DialogResult = true;
            return;
        }
        _info.Text = err;
        _info.Foreground = Theme.Danger;
    }

    /// <summary>
    /// Each of these handlers only reruns Preview.
    /// </summary>
    private void XChanged(object? sender, TextChangedEventArgs e) => Preview();
    private void TolChanged(object? sender, TextChangedEventArgs e) => Preview();
    private void FlipChanged(object? sender, RoutedEventArgs e) => Preview();
    private void FlipCleared(object? sender, RoutedEventArgs e) => Preview();
}
