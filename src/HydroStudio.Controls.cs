// The HydroStudio.Controls namespace that MainWindow.16.cs, MainWindow.22.cs and MapToolText.cs
// import. It holds no types of its own: the window's controls live in HydroStudio.
namespace HydroStudio.Controls
{
}
