using System.Text.Json;

namespace HydroStudio;


/// <summary>Ligne de la boîte de maintenance : catégorie, gravité, élément concerné, texte et emplacements de
/// l'élément en carte.</summary>
internal sealed record TopoDiagItem(
    TopoDiagKind Kind, bool IsError, string ElementPath, string ElementId,
    string Title, string Detail, System.Windows.Point[] Locations);
