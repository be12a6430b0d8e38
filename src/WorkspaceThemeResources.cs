namespace HydroStudio;

/// <summary>
/// Workspace theme resources that the window code imports with <c>using static</c>; the brushes
/// themselves are application resources (App.xaml) read through <see cref="Theme"/>.
/// </summary>
internal static class WorkspaceThemeResources
{
}
