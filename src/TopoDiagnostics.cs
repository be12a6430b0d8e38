using System.Text.Json;

namespace HydroStudio;

/// <summary>Catégorie d'un diagnostic de la boîte de maintenance du schéma.</summary>
internal enum TopoDiagKind { RoadBridge12, RoadBridge1d, DikeCrest2d }

/// <summary>Ligne de la boîte de maintenance : catégorie, gravité, élément concerné, texte et emplacements de
/// l'élément en carte.</summary>
internal sealed record TopoDiagItem(
    TopoDiagKind Kind, bool IsError, string ElementPath, string ElementId,
    string Title, string Detail, System.Windows.Point[] Locations);
