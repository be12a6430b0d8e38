/*
 * Checks the BIM import readers (glTF, OBJ, DXF, STL, IFC), the binary scene codec and the
 * review-reply HTML export. Each fact builds a tiny model in memory, runs it through one reader or
 * codec, and asserts the resulting mesh names, positions, indices or animation frames. glTF inputs
 * embed their binary buffer as a Base64 data URI produced by the float helper. The IFC case alone
 * goes through a temporary file, which is removed in a finally block.
 */
using System.Text;
using HydroStudio;
using Xunit;
using static HydroStudio.TacticalBimAlignAndClashManager;

namespace HydroStudio.Tests;

public class BimTests
{
    /// <summary>
    /// Copies the floats' raw bytes (4 per value, in the machine's byte order) and returns them as
    /// Base64, so a glTF buffer can be written inline as a data URI.
    /// </summary>
    private static string B64(params float[] f)
    {
        var b = new byte[f.Length * 4];
        Buffer.BlockCopy(f, 0, b, 0, b.Length);
        return Convert.ToBase64String(b);
    }

    [Fact]
    public void BinaryCodec_RoundTripKeepsMillionMetreOriginAndMillimetreVertices()
    {
        // Origin coordinates are doubles in the hundreds of thousands of metres, while vertices
        // are small float offsets from that origin, so float precision is only spent on local
        // distances.
        var pkg = new TacticalBinarySceneCodec.TacticalScenePackage { OriginE = 254320.5, OriginN = 2681450.25, OriginZ = 112 };
        // Normals holds nine zeros, one three-component normal for each of the three vertices.
        pkg.Meshes.Add(new TacticalBinarySceneCodec.TacticalMeshEntry
        {
            Id = "node_001", Name = "擋土牆", RelativeVertices = new[] { 0f, 0f, 0f, 12.345f, -3.21f, 6f, -7.5f, 9.875f, 1.25f },
            Indices = new[] { 0, 1, 2 }, Normals = new float[9]
        });
        // Encodes to a Base64 string and decodes it back, so the whole binary layout is exercised,
        // including the non-ASCII mesh name.
        var back = TacticalBinarySceneCodec.DecodeFromBase64(TacticalBinarySceneCodec.EncodeToBase64(pkg));
        Assert.Equal(pkg.OriginN, back.OriginN, 6);
        var m = Assert.Single(back.Meshes);
        Assert.Equal("擋土牆", m.Name);
        Assert.Equal(new[] { 0, 1, 2 }, m.Indices);
        // A precision of 3 decimals on every relative coordinate means each vertex must survive to
        // the millimetre.
        for (int i = 0; i < 9; i++) Assert.Equal(pkg.Meshes[0].RelativeVertices[i], m.RelativeVertices[i], 3);
    }

    [Fact]
    public void Gltf_CubicSplineTranslationUsesTangentsAndSamplesAt30Fps()
    {
        // Two keys 2 s apart, values 0 → 3 m with an out-tangent of 3 on the first key: the Hermite value at 1 s is 2.25.
        string buf = B64(0, 0, 0, 1, 0, 0, 0, 1, 0, /* times */ 0, 2,
                         /* key0 a,v,b */ 0, 0, 0, 0, 0, 0, 3, 0, 0, /* key1 a,v,b */ 0, 0, 0, 3, 0, 0, 0, 0, 0);
        // Buffer views at byte offsets 0, 36 and 44 match 9 position floats, 2 time floats and 18
        // output floats; the output accessor counts 6 VEC3s because each cubic key stores
        // in-tangent, value and out-tangent.
        string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],"
            + "\"meshes\":[{\"name\":\"Cubic\",\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}],"
            + "\"animations\":[{\"samplers\":[{\"input\":1,\"output\":2,\"interpolation\":\"CUBICSPLINE\"}],\"channels\":[{\"sampler\":0,\"target\":{\"node\":0,\"path\":\"translation\"}}]}],"
            + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5126,\"count\":2,\"type\":\"SCALAR\"},"
            + "{\"bufferView\":2,\"componentType\":5126,\"count\":6,\"type\":\"VEC3\"}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":8},{\"buffer\":0,\"byteOffset\":44,\"byteLength\":72}],"
            + "\"buffers\":[{\"byteLength\":116,\"uri\":\"data:application/octet-stream;base64," + buf + "\"}]}";
        var model = BimGltfReader.Read("cubic.gltf", Encoding.UTF8.GetBytes(json));
        var mesh = Assert.Single(model.Meshes);
        // The animation carries no name, so the clip name is expected to fall back to "#1", the
        // 1-based position of the animation.
        Assert.Equal("#1", model.ClipName);
        // A 2 s clip sampled at 30 fps gives 60 intervals, and therefore 61 frames once both ends
        // are counted.
        Assert.Equal(61, mesh.Frames!.Count);
        // Frame 30 lies at 30 / 30 = 1.0 s.
        Assert.Equal(1.0, mesh.Times![30], 12);
        // At s = 0.5 with dt = 2: 0.125 × (2 × 3) + 0.5 × 3 = 0.75 + 1.5 = 2.25. Key 0's
        // out-tangent and key 1's in-tangent are scaled by dt; key 1's in-tangent is 0.
        Assert.Equal(2.25, mesh.Frames[30][0] - mesh.Frames[0][0], 6);
        // The translation at time 0 is zero, so the first frame must equal the static positions.
        Assert.Equal(mesh.Pos, mesh.Frames[0]);
    }

    [Fact]
    public void Gltf_SparseAccessorWithoutBaseStartsFromZeros()
    {
        // Two sparse indices stored as unsigned shorts (component type 5123), pointing at vertices
        // 1 and 2.
        var idx = new byte[4]; BitConverter.GetBytes((ushort)1).CopyTo(idx, 0); BitConverter.GetBytes((ushort)2).CopyTo(idx, 2);
        // Replacement values: vertex 1 becomes (4, 0, 0) and vertex 2 becomes (0, 0, 3).
        var vals = new byte[24]; Buffer.BlockCopy(new float[] { 4, 0, 0, 0, 0, 3 }, 0, vals, 0, 24);
        string buf = Convert.ToBase64String(idx.Concat(vals).ToArray());
        // The accessor has no bufferView, so its base data is all zeros and only the sparse
        // entries overwrite it.
        string json = "{\"asset\":{\"version\":\"2.0\"},\"nodes\":[{\"mesh\":0}],\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}],"
            + "\"accessors\":[{\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"sparse\":{\"count\":2,\"indices\":{\"bufferView\":0,\"componentType\":5123},\"values\":{\"bufferView\":1}}}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":4},{\"buffer\":0,\"byteOffset\":4,\"byteLength\":24}],"
            + "\"buffers\":[{\"byteLength\":28,\"uri\":\"data:application/octet-stream;base64," + buf + "\"}]}";
        var mesh = Assert.Single(BimGltfReader.Read("s.gltf", Encoding.UTF8.GetBytes(json)).Meshes);
        Assert.Equal(new double[] { 0, 0, 0, 4, 0, 0, 0, 0, 3 }, mesh.Pos);
        // With no animations the mesh carries no frames at all.
        Assert.Null(mesh.Frames);
    }

    [Fact]
    public void Obj_SplitsObjectsTriangulatesPolygonsAndResolvesNegativeIndices()
    {
        // The quad in the first object uses absolute indices. The second object's negative indices
        // -3, -2 and -1 count back from the 7 vertices seen so far, so they resolve to vertices 5,
        // 6 and 7; the texture index after each slash does not affect positions.
        string obj = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\no 牆\nf 1 2 3 4\no 窗\nv 0 0 1\nv 1 0 1\nv 1 1 1\nf -3/1 -2/2 -1/3\n";
        var model = ReadObj("x.obj", Encoding.UTF8.GetBytes(obj));
        Assert.Equal(BimUpAxis.YUp, model.UpAxis);
        Assert.Equal(new[] { "牆", "窗" }, model.Meshes.Select(m => m.Name));
        // The quad 1 2 3 4 is fanned from its first corner into (0, 1, 2) and (0, 2, 3).
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, model.Meshes[0].Idx);
        // The second mesh holds only the three vertices its face uses, reindexed locally.
        Assert.Equal(new double[] { 0, 0, 1, 1, 0, 1, 1, 1, 1 }, model.Meshes[1].Pos);
    }

    [Fact]
    public void Dxf_ReadsInsUnitsAndSplitsQuadFaces()
    {
        // $INSUNITS code 70 value 2 is expected to read as feet. The first 3DFACE has four
        // distinct corners at z = 3. The second repeats its third corner as the fourth, so it is a
        // triangle. Both faces sit on layer ROOF and merge into one mesh.
        string dxf = string.Join("\n", "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "2", "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES",
            "0", "3DFACE", "8", "ROOF", "10", "0", "20", "0", "30", "3", "11", "4", "21", "0", "31", "3", "12", "4", "22", "4", "32", "3", "13", "0", "23", "4", "33", "3",
            "0", "3DFACE", "8", "ROOF", "10", "0", "20", "0", "30", "0", "11", "1", "21", "0", "31", "0", "12", "0", "22", "1", "32", "0", "13", "0", "23", "1", "33", "0",
            "0", "ENDSEC", "0", "EOF");
        var model = ReadDxf(Encoding.UTF8.GetBytes(dxf));
        Assert.Equal(BimUnitKind.Foot, model.DeclaredUnit);
        var roof = Assert.Single(model.Meshes);
        Assert.Equal(9, roof.Idx.Length);            // quad → 2 triangles, repeated 4th corner → 1
        // The first corner's z stays 3.0, so positions are kept in the declared unit, with scaling
        // applied separately.
        Assert.Equal(3.0, roof.Pos[2]);
        Assert.Equal(0.3048, UnitScale(BimUnitKind.Foot));
    }

    [Fact]
    public void Stl_BinaryFacetsBecomeOneTrianglePerFacet()
    {
        // An 80-byte header, a 4-byte facet count, then one 50-byte facet: 12 floats plus a 2-byte
        // attribute field.
        var bytes = new byte[84 + 50];
        BitConverter.GetBytes(1u).CopyTo(bytes, 80);
        // The facet's normal (0, 0, 1) comes first, followed by its three vertices.
        Buffer.BlockCopy(new float[] { 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 2, 0 }, 0, bytes, 84, 48);
        var mesh = Assert.Single(ReadStl(bytes).Meshes);
        // The normal is not part of the positions; only the three vertices come back.
        Assert.Equal(new double[] { 0, 0, 0, 2, 0, 0, 0, 2, 0 }, mesh.Pos);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.Idx);
    }

    [Fact]
    public void Ifc_ProductNamesDecodeFromPlainUtf8AndFromX2()
    {
        string path = Path.Combine(Path.GetTempPath(), "hy_bim_" + Guid.NewGuid().ToString("N") + ".ifc");
        // A minimal IFC4 file with one 4 × 0.5 rectangle extruded 3 along +Z, shared by two walls.
        // One wall name is written as plain UTF-8 and the other uses a \X2\ escape, which the
        // assertion expects to decode to the same base name.
        File.WriteAllText(path, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('','',(''),(''),'','','');\nFILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n"
            + "#1=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',$,'P',$,$,$,$,(#4),#3);\n#2=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);\n#3=IFCUNITASSIGNMENT((#2));\n"
            + "#4=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#6,$);\n#5=IFCCARTESIANPOINT((0.,0.,0.));\n#6=IFCAXIS2PLACEMENT3D(#5,$,$);\n"
            + "#7=IFCLOCALPLACEMENT($,#6);\n#8=IFCRECTANGLEPROFILEDEF(.AREA.,$,$,4.,0.5);\n#9=IFCEXTRUDEDAREASOLID(#8,#6,#10,3.);\n#10=IFCDIRECTION((0.,0.,1.));\n"
            + "#11=IFCPRODUCTDEFINITIONSHAPE($,$,(#12));\n#12=IFCSHAPEREPRESENTATION(#4,'Body','SweptSolid',(#9));\n"
            + "#13=IFCWALL('2YvctVUKr0kugbFTf53O9L',$,'擋土牆 W2',$,$,#7,#11,$,$);\n"
            + "#14=IFCWALL('3YvctVUKr0kugbFTf53O9L',$,'\\X2\\64CB571F7246\\X0\\ W3',$,$,#7,#11,$,$);\nENDSEC;\nEND-ISO-10303-21;\n");
        try
        {
            // Each product's mesh name is expected to be the IFC class name followed by the
            // product name.
            var names = ReadIfcThroughCore(path).Meshes.Select(m => m.Name).ToList();
            Assert.Contains("IfcWall 擋土牆 W2", names);
            Assert.Contains("IfcWall 擋土牆 W3", names);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReplyHtml_ReportsRowClosedOnlyWhenItsPinsAreResolved()
    {
        var row = new TacticalReviewPinAndReplyService.ConsolidatedReviewRow { IndexNo = 1 };
        row.SourcePins.Add(new TacticalReviewPinAndReplyService.TacticalReviewPin());
        // An unresolved pin must keep the closed-row text out of the reply table.
        Assert.DoesNotContain("已完成改善銷案", TacticalReviewPinAndReplyService.ExportThreeColumnOfficialReplyHtml("P", new[] { row }));
        // Resolving the row's only pin makes the row count as closed.
        row.SourcePins[0].IsResolvedInRev2 = true;
        Assert.Contains("已完成改善銷案", TacticalReviewPinAndReplyService.ExportThreeColumnOfficialReplyHtml("P", new[] { row }));
    }
}
