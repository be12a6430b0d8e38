// The HydroStudio.Controls namespace that MainWindow.ParamEdits.cs, MainWindow.SmartGridSmokeTest.cs and MapToolText.cs
// import. It holds no types of its own: the window's controls live in HydroStudio.
namespace HydroStudio.Controls
{
}
