/*
 * Declares attached properties that mark a modeling-workspace step as first, last or active and
 * carry its status colour and tooltip text. Each property has a static Get/Set pair in the
 * Get{Name}/Set{Name} form that XAML attached-property syntax looks up.
 */
using System.Windows;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// 建模工作區步驟條的附加屬性（需直接掛在 UserControl 根節點，不可包在 Border 內）。
/// </summary>
public static class ModelingStepperProps
{
    /// <summary>
    /// The three step flags all default to false, so an element that never sets them counts as a
    /// middle, inactive step.
    /// </summary>
    public static readonly DependencyProperty IsFirstStepProperty =
        DependencyProperty.RegisterAttached("IsFirstStep", typeof(bool), typeof(ModelingStepperProps),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsLastStepProperty =
        DependencyProperty.RegisterAttached("IsLastStep", typeof(bool), typeof(ModelingStepperProps),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsActiveStepProperty =
        DependencyProperty.RegisterAttached("IsActiveStep", typeof(bool), typeof(ModelingStepperProps),
            new PropertyMetadata(false));

    /// <summary>
    /// The default brush is one instance created at registration and shared by every element that
    /// leaves StatusBrush unset.
    /// </summary>
    public static readonly DependencyProperty StatusBrushProperty =
        DependencyProperty.RegisterAttached("StatusBrush", typeof(Brush), typeof(ModelingStepperProps),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x5B, 0x78, 0x96))));

    /// <summary>
    /// Until a value is set, the tip shows the default text saying that no project is open yet.
    /// </summary>
    public static readonly DependencyProperty StatusTipProperty =
        DependencyProperty.RegisterAttached("StatusTip", typeof(string), typeof(ModelingStepperProps),
            new PropertyMetadata("尚未開啟專案"));

    /// <summary>
    /// Each getter casts GetValue to the type registered above, so the metadata default comes back
    /// when nothing was set.
    /// </summary>
    public static bool GetIsFirstStep(DependencyObject obj) => (bool)obj.GetValue(IsFirstStepProperty);
    public static void SetIsFirstStep(DependencyObject obj, bool value) => obj.SetValue(IsFirstStepProperty, value);

    public static bool GetIsLastStep(DependencyObject obj) => (bool)obj.GetValue(IsLastStepProperty);
    public static void SetIsLastStep(DependencyObject obj, bool value) => obj.SetValue(IsLastStepProperty, value);

    public static bool GetIsActiveStep(DependencyObject obj) => (bool)obj.GetValue(IsActiveStepProperty);
    public static void SetIsActiveStep(DependencyObject obj, bool value) => obj.SetValue(IsActiveStepProperty, value);

    public static Brush GetStatusBrush(DependencyObject obj) => (Brush)obj.GetValue(StatusBrushProperty);
    public static void SetStatusBrush(DependencyObject obj, Brush value) => obj.SetValue(StatusBrushProperty, value);

    public static string GetStatusTip(DependencyObject obj) => (string)obj.GetValue(StatusTipProperty);
    public static void SetStatusTip(DependencyObject obj, string value) => obj.SetValue(StatusTipProperty, value);
}
