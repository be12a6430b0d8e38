/*
 * Checks Engine3dStaticMoment, which poses scene nodes from animation tracks sampled at an
 * animation's static time, and reads static labels in a requested language. It also covers node
 * label translation, both through a full run's scene and through Native.SceneNodeLabels, and
 * Engine3dGateChecks, which reads the JSON payload embedded in HTML, finds network references and
 * counts substrings. Scenes are built as inline JSON around one shared node.
 */
using System.Text.Json;
using HydroStudio;
using Xunit;

namespace HydroStudio.Tests;

public class SceneTests
{
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    /// <summary>
    /// Shared node: an origin, two vertices, a morph target for each vertex and two Z frames, each
    /// giving a Z for both vertices.
    /// </summary>
    private const string Node = """{"origin":[10,20,30],"mesh":{"vertices":[[1,0,0],[0,2,0]]},"morph_target":[[3,0,0],[0,2,4]],"frames_z":[[0,0],[2,4]]}""";

    [Fact]
    public void StaticMoment_SamplesTracksAtStaticTime_ScaleBeforeYaw()
    {
        // The translation track goes from (0,0,0) at 0 s to (4,6,8) at 2 s, so at the static time
        // of 1 s it gives (2,3,4).
        var scene = Json("{\"nodes\":[" + Node + "," + Node + "],\"animations\":[{\"static_time_s\":1,\"tracks\":["
            + "{\"node\":0,\"type\":\"translation\",\"times_s\":[0,2],\"values\":[[0,0,0],[4,6,8]]},"
            + "{\"node\":0,\"type\":\"scale\",\"times_s\":[0],\"values\":[[2,1,1]]},"
            + "{\"node\":0,\"type\":\"rotation_y\",\"times_s\":[0],\"angles_deg\":[90]}]}]}");
        // Only nodes with at least one track get a pose.
        var poses = Engine3dStaticMoment.Poses(scene);
        Assert.Single(poses);                                  // node 1 has no track
        var p = poses[0];
        Assert.Equal(new[] { 2.0, 3.0, 4.0 }, p.Origin);       // translation replaces the origin
        // (1,0,0) scaled to (2,0,0), then turned 90° about +Y to (0,0,-2).
        Assert.Equal(0, p.LocalVertices[0].X, 9);
        Assert.Equal(-2, p.LocalVertices[0].Z, 9);
    }

    [Fact]
    public void StaticMoment_MorphAndFrames()
    {
        // At 0.5 s the morph weight is 0.5 and the two frames mix half and half.
        var scene = Json("{\"nodes\":[" + Node + "],\"animations\":[{\"static_time_s\":0.5,\"tracks\":["
            + "{\"node\":0,\"type\":\"morph_weight\",\"times_s\":[0,1],\"weights\":[0,1]},"
            + "{\"node\":0,\"type\":\"frames\",\"times_s\":[0,1]}]}]}");
        var v = Engine3dStaticMoment.Poses(scene)[0].LocalVertices;
        // Vertex 0 X goes from 1 toward the target 3, and at weight 0.5 it reaches 2.
        Assert.Equal(2, v[0].X, 9);                             // half way to the morph target
        // Vertex 1 Z is 0 in frame 0 and 4 in frame 1, so the blend gives 2.
        Assert.Equal(2, v[1].Z, 9);                             // frames 0 and 1 blended at 0.5 replace Z
        // With no translation track the origin stays as the node gives it.
        Assert.Equal(new[] { 10.0, 20.0, 30.0 }, Engine3dStaticMoment.Poses(scene)[0].Origin);
    }

    [Fact]
    public void StaticMoment_BadInputAndLabels()
    {
        // An empty node list and a root that is an array rather than an object both give no poses.
        Assert.Empty(Engine3dStaticMoment.Poses(Json("{\"nodes\":[]}")));
        Assert.Empty(Engine3dStaticMoment.Poses(Json("[]")));
        // Three animations: one labelled in both languages, one with an empty zh label and one
        // with no label, so at most one label is listed.
        var scene = Json("""{"animations":[{"static_label":{"zh":"降雨","en":"Rain"}},{"static_label":{"zh":""}},{}]}""");
        Assert.Equal(new[] { "Rain" }, Engine3dStaticMoment.Labels(scene, "en"));
        Assert.Equal(new[] { "降雨" }, Engine3dStaticMoment.Labels(scene, "fr"));   // other codes fall back to zh
        // "ja" does not fall back to zh here, and with no ja entry the list is empty.
        Assert.Empty(Engine3dStaticMoment.Labels(scene, "ja"));
    }

    [Fact]
    public void NodeLabels_TranslateEveryPrefix_AndNoKindIsAddedToANameThatHoldsIt()
    {
        // A dam named with its Japanese kind and a pond with its English one keep their names; a bare name gets the kind.
        var scene = RunSceneMapTests.Run("[[swc.check_dams]]\nname = \"砂防堰堤 D1\"\n[[swc.ponds]]\nname = \"Detention pond P1\"\n"
            + "[[swc.ponds]]\nname = \"P2\"\n", ".").GetProperty("scene");
        // Labels are keyed by the node's shown name, so the bare "P2" appears under its name with
        // the kind added.
        var labels = scene.GetProperty("node_labels").EnumerateArray()
            .ToDictionary(l => l.GetProperty("name").GetString()!, l => (l.GetProperty("en").GetString(), l.GetProperty("ja").GetString()));
        Assert.True(labels.ContainsKey("砂防堰堤 D1"));
        Assert.Equal(("Detention pond P1", "Detention pond P1"), labels["Detention pond P1"]);
        Assert.Equal(("Detention pond P2", "調整池 P2"), labels["滯洪池 P2"]);
        // Each prefix word in the one name is translated in turn, giving the three-part English
        // label.
        using var surface = JsonDocument.Parse(Native.SceneNodeLabels(JsonSerializer.Serialize(new[] { "水面 滯洪池 出流管制" }), ""));
        Assert.Equal("Water surface Detention pond Runoff control", surface.RootElement.GetProperty("node_labels")[0].GetProperty("en").GetString());
    }

    [Fact]
    public void GateChecks_ReadPayload()
    {
        // The payload is the JSON inside the script with id "hygeo-data"; its escaped "<\/b" reads
        // back as "</b".
        using var doc = Engine3dGateChecks.ReadPayload(
            "<html><script id=\"hygeo-data\" type=\"application/json\">{\"t\":\"a<\\/b\"}</script></html>");
        Assert.Equal("a</b", doc!.RootElement.GetProperty("t").GetString());
        // Unparsable JSON and an absent script both give null.
        Assert.Null(Engine3dGateChecks.ReadPayload("<script id=\"hygeo-data\" type=\"application/json\">{bad</script>"));
        Assert.Null(Engine3dGateChecks.ReadPayload("<html></html>"));
    }

    [Fact]
    public void GateChecks_NetworkRefsAndCount()
    {
        // Three hits: the absolute https image, the protocol-relative CSS url and the fetch call
        // written with a space; the relative "a.png" is not a hit.
        var hits = Engine3dGateChecks.FindNetworkResourceRefs(
            "<img src=\"https://x/a.png\"><img src=\"a.png\"><style>b{background:url('//cdn/x')}</style><script>fetch (u)</script>");
        Assert.Equal(3, hits.Count);
        // Data URIs and a relative script source are not network references.
        Assert.Empty(Engine3dGateChecks.FindNetworkResourceRefs("<img src=\"data:image/png;base64,AA\"><script src=\"e.js\"></script>"));
        // Counting does not overlap: "aa" is found twice in "aaaa", not three times.
        Assert.Equal(2, Engine3dGateChecks.Count("aaaa", "aa"));
    }
}
