using System;
using System.Globalization;
using System.Windows.Data;

namespace HydroStudio;

/// <summary>Group name → true (expanded) unless <see cref="ParamGroupState.Collapsed"/> holds it; the
/// parameter list's group header reads it whenever the grouped view is rebuilt.</summary>
public sealed class ParamGroupExpandedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        !(value is string g && ParamGroupState.Collapsed.Contains(g));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
