using System.Windows;

namespace HydroStudio;

public sealed partial class SectionView : FrameworkElement
{
}
