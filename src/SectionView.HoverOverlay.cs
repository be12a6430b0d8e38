/*
 * Redraws the topmost overlay visual: general section overlays and an optional selection box,
 * then, unless an editing mode is active, highlighted pinned and hovered slices with force arrows
 * and cards. Each call reopens _overlay and clears _overlayNotes, so every frame is rebuilt from
 * scratch. The pinned slice is drawn before the hovered one, and hovering the pinned slice only
 * adds a text note.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WPoint = System.Windows.Point;

namespace HydroStudio
{
    public sealed partial class SectionView : FrameworkElement
    {
        // ---- hover-to-pin：即時監看剖面 ----
        // 一般模式：滑鼠停在哪一片 slice 上，卡片就即時顯示那片的全部受力計算；所見即受力。
        // 釘住的那片以黃色高亮，滑過的那片以藍色高亮。
        // 半透明顯示要畫在即時 grid 前面 → 用一個疊加 Visual（_overlay）置頂。

        // 疊加層：即時監看紅卡／滑動黃高亮／置頂卡片。@绘图层 Z3（画在最上面；卡片不被蓋）。
        void RenderOverlay()
        {
            OverlayCount++;
            _overlayNotes.Clear();
            using var dc = _overlay.RenderOpen();
            WPoint P(double x, double z) => ToScreen(x, z);

            // Fills the slice as a quadrilateral from the ground line at XL and XR down to the
            // base heights from SliceBase, then draws each SliceVectors entry as an arrow with its
            // name on a halo box just right of the tip.
            void DrawSliceHighlightAndVecs(int idx, Color fillCol, Color borderCol, double borderTh)
            {
                var sl = _slices[idx];
                var fillGeo = new StreamGeometry();
                using (var gc = fillGeo.Open())
                {
                    var (tlz, trz) = SliceBase(sl);
                    gc.BeginFigure(P(sl.XL, At(_ground, sl.XL)), true, true);
                    gc.LineTo(P(sl.XR, At(_ground, sl.XR)), true, false);
                    gc.LineTo(P(sl.XR, trz), true, false);
                    gc.LineTo(P(sl.XL, tlz), true, false);
                }
                dc.DrawGeometry(new SolidColorBrush(fillCol), new Pen(new SolidColorBrush(borderCol), borderTh), fillGeo);
                foreach (var v in SliceVectors(idx))
                {
                    var brushVec = new SolidColorBrush(v.Color);
                    Arrow(dc, P(v.From.X, v.From.Y), P(v.To.X, v.To.Y), brushVec, 2.2, 9);
                    var tp = P(v.To.X, v.To.Y);
                    var ft = Text(v.Name, 11.5, brushVec, true);
                    dc.DrawRoundedRectangle(HaloBgBrush, null!,
                        new Rect(tp.X + 3, tp.Y - ft.Height / 2 - 1, ft.Width + 4, ft.Height + 2), 2, 2);
                    dc.DrawText(ft, new(tp.X + 5, tp.Y - ft.Height / 2));
                }
            }

            // Plot area is the width minus both margins and the height minus 40 at top and bottom;
            // under 50 in either direction nothing is drawn.
            double plotW = ActualWidth - ML - MR, plotH = ActualHeight - 40 - 40;
            if (_view.IsEmpty || plotW < 50 || plotH < 50) return;
            DrawGen2Wave3SectionOverlays(dc, new Rect(ML, 40, plotW, plotH));
            if (IsSectionBoxSelecting)
                DrawSectionSelectionBox(dc);
            // Editing and sketch modes stop here, after the general overlays and selection box are
            // drawn, so slice highlights and cards never appear in those modes.
            if (_wallMode || _damMode || _culvertMode || _tankMode || _channelMode || _gabionMode || _mseMode || _profileMode || AnyDraftSketchMode) return;
            if (_ground.Length < 2) return;
            // Indices are range-checked because _pinned or _hover may be negative or past the end
            // of the slice list.
            bool hasPin = _pinned >= 0 && _pinned < _slices.Count;
            bool hasHover = _hover >= 0 && _hover < _slices.Count;
            bool hasTrial = HasActiveTrialOverlay || SelectedSupportIndices.Count > 0;
            if (!hasPin && !hasHover && !hasTrial) return;
            bool dark = IsDarkCanvas;
            // Highlights and arrows are clipped to the plot padded by 4; the clip is popped before
            // the cards so cards can extend past the plot.
            dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, plotW + 8, plotH + 8)));
            DrawTrialAndSupportOverlayInPlot(dc);
            if (hasPin)
                DrawSliceHighlightAndVecs(_pinned,
                    Color.FromArgb(0x55, 0xFF, 0xB3, 0x00),
                    dark ? Color.FromRgb(0xFF, 0xB7, 0x4D) : Color.FromRgb(0xE6, 0x51, 0x00), 2);
            if (hasHover && _hover != _pinned)
                DrawSliceHighlightAndVecs(_hover,
                    Color.FromArgb(0x46, 0x21, 0x96, 0xF3),
                    dark ? Color.FromRgb(0x64, 0xB5, 0xF6) : Color.FromRgb(0x0D, 0x47, 0xA1), 1.2);
            dc.Pop();
            DrawTrialCardOverlay(dc, plotW, plotH, hasHover);
            if (hasPin) DrawPinnedInset(dc, _pinned, plotW, plotH);
            if (hasHover && _hover != _pinned)
                DrawSliceCard(dc, _hover, plotW, plotH);
            else if (hasHover && _hover == _pinned)
                _overlayNotes.Add("自由體卡：" + string.Join("｜", SliceCard(_hover)));
        }
    }
}
