using System;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

// ---------------- 3D 頁：動畫播放、垂直誇張、視角 ----------------
public partial class MainWindow
{
    // A pick in the 3D view (or its tree) is reported on the page's description line.
    void OnScenePageLoaded(object sender, RoutedEventArgs e)
    {
        Scene.Picked -= OnScenePicked;
        Scene.Picked += OnScenePicked;
        Scene.AnimationsChanged -= OnSceneAnimationsChanged;
        Scene.AnimationsChanged += OnSceneAnimationsChanged;
    }

    // An imported model's clip joins the list and becomes the selection; otherwise the current
    // clip stays selected while it still exists.
    void OnSceneAnimationsChanged(SceneView.AnimRt? created)
    {
        var keep = created ?? CurrentAnim;
        AnimBox.ItemsSource = Scene.Animations.ToList();
        AnimBox.SelectedIndex = Math.Max(keep is null ? -1 : Scene.Animations.IndexOf(keep), Scene.Animations.Count > 0 ? 0 : -1);
    }

    void OnAnimSelected(object sender, SelectionChangedEventArgs e)
    {
        if (Scene == null || TimeSlider == null || PlayButton == null) return;
        _timer.Stop();
        PlayButton.Content = MwResultText.Play;
        var anim = CurrentAnim;
        // The slider spans the animation's length; a new selection starts at its first key.
        TimeSlider.Maximum = Math.Max(1e-3, anim?.Duration ?? 0);
        TimeSlider.Value = 0;
        if (anim is null) return;
        Scene.Apply(anim, 0);
        TimeText.Text = AnimTimeText(0);
        AnimDesc.Text = anim.DisplayDescription;
    }

    void OnAnimPlay(object sender, RoutedEventArgs e)
    {
        if (_timer.IsEnabled)
        {
            _timer.Stop();
            PlayButton.Content = MwResultText.Play;
            return;
        }
        if (CurrentAnim is null) return;
        _timer.Tick -= OnAnimTick;
        _timer.Tick += OnAnimTick;
        // Playback at the end restarts from the first key.
        if (TimeSlider.Value >= TimeSlider.Maximum - 1e-6) TimeSlider.Value = 0;
        _timer.Start();
        PlayButton.Content = MwResultText.Pause;
    }

    void OnAnimTick(object? sender, EventArgs e)
    {
        // Each tick advances the timer interval times the chosen speed; the last step is
        // clamped to the end and playback stops there.
        double speed = SpeedBox.SelectedIndex switch { 0 => 0.5, 2 => 2, 3 => 4, _ => 1 };
        var next = TimeSlider.Value + _timer.Interval.TotalSeconds * speed;
        if (next >= TimeSlider.Maximum)
        {
            next = TimeSlider.Maximum;
            _timer.Stop();
            PlayButton.Content = MwResultText.Play;
        }
        TimeSlider.Value = next;
    }

    void OnAnimTimeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (Scene == null || TimeText == null || CurrentAnim is not { } anim) return;
        Scene.Apply(anim, e.NewValue);
        TimeText.Text = AnimTimeText(e.NewValue);
    }

    void OnExagChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (Scene != null) Scene.Exaggeration = e.NewValue;
    }

    void OnResetCamera(object sender, RoutedEventArgs e) => Scene?.ResetView();
}
