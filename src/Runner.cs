// The namespace that ModelWindow.PropertyTable.cs, ModelWindow.Reference.cs and MainWindow.LookupClosures.cs
// import. None of them uses a type from it yet, so it is declared here empty.
namespace HydroStudio.Runner
{
}
