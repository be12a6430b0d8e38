using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace HydroStudio;

/// <summary>Group name → Visible when the perspective keeps that group only because it holds
/// data (the "retained" badge), else Collapsed.</summary>
public sealed class PerspectiveRetainedGroupVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ProjectPerspectiveManager.IsGroupRetainedAsNonEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
