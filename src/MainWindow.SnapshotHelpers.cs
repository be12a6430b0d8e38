using System.IO;
using HydroStudio.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace HydroStudio;

/// <summary>What MainWindow.SnapshotAndSignoff.cs calls: the helpers of snapshot mode (SnapshotAsync) and the animation time text.</summary>
public partial class MainWindow
{
    /// <summary>True while the slice pane still shows its default hint, so a language switch re-words it.</summary>
    private bool _sliceInfoIsDefault = true;

    /// <summary>Lets pending layout, binding and rendering finish before the next shot.</summary>
    private async Task SettleAsync(int ms = 80)
    {
        UpdateLayout();
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        if (ms > 0) await Task.Delay(ms);
        UpdateLayout();
    }

    /// <summary>Writes the window's content as a PNG named <paramref name="fileName"/> into the snapshot directory.</summary>
    private void Shoot(string fileName)
    {
        if (Content is not FrameworkElement root) return;
        var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(root.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(root.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(Path.Combine(_snapshotDir, fileName));
        png.Save(fs);
    }

    /// <summary>The 3-D page's time line: with a real-time scale the hours are shown too, counted from the
    /// storm's start when the clip carries an offset.</summary>
    private string AnimTimeText(double t)
    {
        var anim = CurrentAnim;
        if (anim?.RealHoursPerSecond is not { } rhps) return MwResultText.AnimTime(t, anim?.Duration ?? 0);
        var hours = anim.RealHoursOffset + t * rhps;
        return anim.RealHoursOffset != 0 ? MwResultText.AnimTimeStorm(t, hours) : MwResultText.AnimTimeReal(t, hours);
    }

    /// <summary>Shows the calculation core's version in the status bar, or that hy_ffi.dll could not be loaded.</summary>
    private void OnVersionTextLoaded(object sender, RoutedEventArgs e)
    {
        try { VersionText.Text = EngineService.GetVersion(); _ffiMissing = false; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            _ffiMissing = true;
            VersionText.Text = MwProjectText.FfiMissing;
        }
    }
}
