/*
 * Builds a lookup from each network node's location key (flood2d.network.nodes.{i}.at) to its
 * string id, and gives edit shapes a display name by stripping their location suffix.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    private static System.Collections.Generic.Dictionary<string, string> NodeIdsByKey(JsonNode? json)
    {
        var dict = new System.Collections.Generic.Dictionary<string, string>();
        if (NodeAt(json, "flood2d.network.nodes") is JsonArray arr)
        {
            for (int i = 0; i < arr.Count; i++)
            {
                // Nodes without a string id get no entry, so lookups for them miss.
                if (arr[i]?["id"] is JsonValue v && v.TryGetValue<string>(out var id))
                {
                    dict[$"flood2d.network.nodes.{i}.at"] = id;
                }
            }
        }
        return dict;
    }

    private static string ShapeName(MapView.EditShape s) => MapView.StripLocationSuffix(s.Label);
}
