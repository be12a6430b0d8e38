/*
 * Checks the core's geodata answers end to end: the current map projection, CRS suggestions and
 * project defaults, shapefile sniffing and conversion, GeoTIFF georeferencing and IFC meshing. The
 * two writer helpers build each fixture byte by byte in a fresh temporary folder, so every header
 * field the readers see is set here. MapProjection holds one process-wide current code. The test
 * that changes it restores it in a finally block, and the rejection test expects the default to be
 * in place.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio.Services;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>Coordinate systems, shapefiles, GeoTIFF georeferencing and IFC through the core's geodata answers.</summary>
public class CoreGeoTests
{
    /// <summary>
    /// Each call makes a new folder named from a GUID in its 32-digit N form, so tests never share
    /// fixture files.
    /// </summary>
    private static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "hs-geo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A one-record polygon shapefile (.shp, .shx, .dbf with one text field NAME), written byte by byte.</summary>
    internal static void WritePolygonShp(string basePath, (double X, double Y)[] ring, byte[] name, string? prj = null)
    {
        // Bounding box in shapefile order Xmin, Ymin, Xmax, Ymax; it is written into the record
        // and into the 100-byte headers of both .shp and .shx.
        var box = new[] { ring.Min(p => p.X), ring.Min(p => p.Y), ring.Max(p => p.X), ring.Max(p => p.Y) };
        var rec = new MemoryStream();
        var w = new BinaryWriter(rec);
        // Record content, little-endian: shape type 5 (polygon), the box, one part, the point
        // count, the part's start index 0, then the points; for a five-point ring that is 4 + 32 +
        // 12 + 80 = 128 bytes.
        w.Write(5);
        foreach (var v in box) w.Write(v);
        w.Write(1); w.Write(ring.Length); w.Write(0);
        // The ring is written as given, so callers pass it closed, with the first point repeated
        // at the end.
        foreach (var (x, y) in ring) { w.Write(x); w.Write(y); }
        byte[] content = rec.ToArray();
        // Main file header: the file code and the file length in 16-bit words are big-endian, the
        // version 1000 and the shape type little-endian, and the box starts at byte 36; the Z and
        // M ranges stay zero.
        byte[] Header(int words)
        {
            var h = new byte[100];
            BinaryPrimitives.WriteInt32BigEndian(h, 9994);
            BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(24), words);
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(28), 1000);
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(32), 5);
            for (int i = 0; i < 4; i++) BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(36 + 8 * i), box[i]);
            return h;
        }
        // Packs each int as four big-endian bytes, for record headers and index entries.
        byte[] Be(params int[] v) => v.SelectMany(x => { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, x); return b; }).ToArray();
        // The length counts 16-bit words: 50 for the header, 4 for the record header (record
        // number 1 and content length), then the content; a 128-byte record gives 50 + 4 + 64 =
        // 118 words, 236 bytes.
        File.WriteAllBytes(basePath + ".shp", [.. Header(50 + 4 + content.Length / 2), .. Be(1, content.Length / 2), .. content]);
        // The index holds one entry: the record's offset of 50 words (byte 100, just past the
        // header) and its content length, so its own length is 50 + 4 words.
        File.WriteAllBytes(basePath + ".shx", [.. Header(50 + 4), .. Be(50, content.Length / 2)]);
        // dBASE table of 87 bytes: a 32-byte header, one 32-byte field descriptor, the 0x0D
        // terminator, one 21-byte record (deletion flag plus a 20-character field) and the 0x1A
        // end mark.
        var dbf = new byte[32 + 32 + 1 + 21 + 1];
        // Version 3, one record, header length 65 (32 + 32 + 1) and record length 21; each is the
        // low byte of a little-endian field.
        dbf[0] = 3; dbf[4] = 1; dbf[8] = 65; dbf[10] = 21;
        Encoding.ASCII.GetBytes("NAME").CopyTo(dbf, 32);
        // Field NAME is type C and 20 bytes long; the descriptor keeps its type at 32 + 11 and its
        // length at 32 + 16.
        dbf[43] = (byte)'C'; dbf[48] = 20; dbf[64] = 0x0D;
        // Blank-fills the deletion flag at 65 (a blank marks a live record) and the field's 20
        // bytes, so a short name is padded with spaces.
        for (int i = 65; i < 86; i++) dbf[i] = (byte)' ';
        // The raw bytes go in unconverted, so a test can store code-page text; the name has to fit
        // the 20 bytes from 66 to 85.
        name.CopyTo(dbf, 66);
        dbf[86] = 0x1A;
        File.WriteAllBytes(basePath + ".dbf", dbf);
        // With prj null no .prj is written, and the shapefile test relies on that to get
        // coordinates back as written.
        if (prj != null) File.WriteAllText(basePath + ".prj", prj);
    }

    /// <summary>
    /// WKT for geographic WGS 84 in degrees, so a shapefile carrying it holds longitude and
    /// latitude.
    /// </summary>
    private const string Wgs84Prj = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

    [Fact]
    public void ProjectCrs_PickedCodeDrivesTransformsAndReadout()
    {
        // MapProjection is shared static state, so the finally restores the default even when an
        // assertion fails, and the assertions after it check that restore.
        try
        {
            // TrySet reports its reason through error, which becomes the assertion message if it
            // fails.
            Assert.True(MapProjection.TrySet("EPSG:3825", out var error), error);
            Assert.Equal("TWD97 / TM2 zone 119", MapProjection.Label);
            Assert.False(MapProjection.IsTwd97);
            var en = new[] { 119.0, 23.5 };
            // ForwardBatch converts the longitude, latitude pair in place into easting, northing.
            Assert.True(MapProjection.ForwardBatch(en));
            Assert.Equal(250000, en[0], 1e-6);                       // on the zone's central meridian
            // Adding 1000 m of northing and inverting stays on the central meridian and moves
            // about 0.009° north, the angle of 1 km of meridian arc.
            var (lon, lat) = MapProjection.Inverse(en[0], en[1] + 1000);
            Assert.Equal(119.0, lon, 1e-9);
            Assert.Equal(23.509, lat, 1e-3);                          // 1 km north
            // The readout gives latitude first, then longitude, to six decimals, even though the
            // map grid is projected.
            Assert.Equal("23.500000°, 119.000000°", MapProjection.Readout(en[0], en[1]));

            // A foot system keeps map coordinates in metres: its origin's false easting is 2,000,000 m.
            Assert.True(MapProjection.TrySet("EPSG:2227", out error), error);
            // Unit names the display unit, while ForwardBatch still returns metres.
            Assert.Equal("ftUS", MapProjection.Unit);
            var o = new[] { -120.5, 36.5 };
            Assert.True(MapProjection.ForwardBatch(o));
            // At 1200/3937 m per US survey foot, the 2,000,000 m false easting reads as 2,000,000
            // × 3937 / 1200 = 6,561,666.67 ftUS.
            Assert.Equal(2000000.0, o[0], 0.01);
            Assert.Contains("ftUS E 6,561,666.67", MapProjection.Readout(o[0], o[1]));
        }
        finally { MapProjection.TrySet(null, out _); }
        // TrySet(null) puts back DefaultCode.
        Assert.Equal(MapProjection.DefaultCode, MapProjection.Code);
        // Tm2 does not depend on the selected code: easting 250000 on its central meridian maps
        // back to 121°, and this northing to 24°.
        var (tLon, tLat) = Tm2.Inverse(250000, 2655023.125);
        Assert.Equal(121.0, tLon, 1e-9);
        Assert.Equal(24.0, tLat, 1e-6);
    }

    [Fact]
    public void ProjectCrs_RejectsAutoAndUnknownCodesKeepingTheCurrentOne()
    {
        // Each auto code is refused with its own picker text, while an unknown code only has to
        // yield a non-empty message.
        Assert.False(MapProjection.TrySet("UTM_AUTO", out var error));
        Assert.Equal(CrsPickerText.UtmAutoNotAllowed, error);
        Assert.False(MapProjection.TrySet("JPRCS_AUTO", out error));
        Assert.Equal(CrsPickerText.JpAutoNeedsProject, error);
        Assert.False(MapProjection.TrySet("NOT_A_CRS", out error));
        Assert.NotEmpty(error);
        // A refused TrySet leaves the code as it was, which is the default because the test that
        // changes it restores it.
        Assert.Equal(MapProjection.DefaultCode, MapProjection.Code);
        // The native transform takes a NUL-terminated UTF-8 code and refuses the auto code as
        // well, returning false.
        Assert.False(Native.CrsTransform(Encoding.UTF8.GetBytes("UTM_AUTO\0"), false, new[] { 121.0, 24.0 }));
    }

    [Fact]
    public void CrsSuggest_ByAreaOfUse_EveryCodeDescribes()
    {
        // CrsSuggest answers JSON with an items array ranked for longitude 139.7, latitude 35.7.
        var items = JsonNode.Parse(Native.CrsSuggest(139.7, 35.7))!["items"]!.AsArray();
        var codes = items.Select(i => (string)i!["code"]!).ToList();
        Assert.Equal(new[] { "JPRCS_AUTO", "EPSG:6677" }, codes.Take(2));    // Tokyo: zone IX nearest
        // UTM zone 54 north (138° to 144° E) is among the other suggestions.
        Assert.Contains("EPSG:32654", codes);
        // Describe returns non-null for every suggested code.
        foreach (var c in codes)
            Assert.NotNull(MapProjection.Describe(c, out _));
        // Exactly one LOCAL_TM code is suggested, and its label carries the query point as origin,
        // latitude first.
        var local = MapProjection.Describe(codes.Single(c => c.StartsWith("LOCAL_TM")), out _)!;
        Assert.Equal("Local Transverse Mercator（原點 35.7°, 139.7°）", local.Label);
        // The full catalog lists the foot-based code used in the projection test.
        Assert.Contains(JsonNode.Parse(Native.CrsCatalog())!["items"]!.AsArray(), i => (string?)i!["code"] == "EPSG:2227");
    }

    [Fact]
    public void ProjectCrs_JapaneseSitePicksItsPlaneRectangularZone()
    {
        const string jp = "[jurisdiction]\npreset = \"JP-H29\"\n\n[project]\nname = \"A\"\nlocation = \"大阪府大阪市\"\n";
        // With the JP preset and an Osaka location, the auto code resolves to a fixed zone.
        var info = JsonNode.Parse(Native.ProjectCrs(jp, "."))!;
        Assert.Equal("JPRCS_AUTO", (string?)info["default_code"]);
        Assert.True((bool)info["auto"]!["determined"]!);
        Assert.Equal("EPSG:6674", (string?)info["effective_code"]);         // Osaka: zone VI

        // Without a location the auto code cannot be determined, so the effective code falls back
        // to the zone IX code with exactly one notice.
        var unknown = JsonNode.Parse(Native.ProjectCrs("[project]\ncrs = \"JPRCS_AUTO\"\n\n[terrain]\ncell_size_m = 2.0\n", "."))!;
        Assert.False((bool)unknown["auto"]!["determined"]!);
        Assert.Equal("EPSG:6677", (string?)unknown["effective_code"]);      // zone IX for now, with a notice
        Assert.Single(unknown["auto"]!["notices"]!.AsArray());
        // A project with neither a CRS setting nor a jurisdiction gets EPSG:3826 as its default.
        Assert.Equal("EPSG:3826", (string?)JsonNode.Parse(Native.ProjectCrs("[project]\nname = \"T\"\n", "."))!["default_code"]);
    }

    [Fact]
    public void Shapefile_IsReprojectedFromItsPrjAndDecodesBig5()
    {
        var dir = TempDir();
        // A closed square 0.001° on each side, in degrees.
        var ring = new[] { (121.0, 24.0), (121.0, 24.001), (121.001, 24.001), (121.001, 24.0), (121.0, 24.0) };
        // The name bytes are code-page text, not UTF-8; the attribute assertion below checks how
        // ShpJson decodes them.
        WritePolygonShp(Path.Combine(dir, "lot"), ring, [0xAC, 0x71, (byte)'1'], Wgs84Prj);
        // Sniffing reprojects through the .prj into the map grid, so the flag reads false and the
        // first vertex matches the TWD97 TM2 conversion of (121°, 24°) to within 0.5 m.
        var sniff = ScratchpadManager.SniffVectorFile(Path.Combine(dir, "lot.shp"));
        Assert.Equal("polygon", sniff.GeometryKind);
        Assert.Equal(1, sniff.FeatureCount);
        Assert.False(sniff.IsGeographicWgs84);                                // already in the map's grid
        var (x, y) = ScratchpadManager.Wgs84ToTwd97Tm2(121.0, 24.0);
        Assert.Equal(x, sniff.SamplePolygon[0][0], 0.5);
        Assert.Equal(y, sniff.SamplePolygon[0][1], 0.5);
        using var doc = JsonDocument.Parse(Native.ShpJson(Path.Combine(dir, "lot.shp")));
        Assert.Equal("段1", doc.RootElement.GetProperty("features")[0].GetProperty("attrs")[0].GetString());

        // Without a .prj the coordinates come back as written.
        File.Delete(Path.Combine(dir, "lot.prj"));
        // Without the .prj the raw degrees are reported as geographic WGS 84.
        Assert.True(ScratchpadManager.SniffVectorFile(Path.Combine(dir, "lot.shp")).IsGeographicWgs84);
        // A missing file is answered with ok false in the JSON rather than an exception.
        Assert.False(JsonNode.Parse(Native.ShpJson(Path.Combine(dir, "missing.shp")))!["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void ConvertShapefile_WritesExplicitValuesRelativeToTheProjectFolder()
    {
        var dir = TempDir();
        // A 10 m square boundary already in map metres, with no .prj.
        WritePolygonShp(Path.Combine(dir, "b"), new[] { (250000.0, 2650000.0), (250000.0, 2650010.0), (250010.0, 2650010.0), (250010.0, 2650000.0), (250000.0, 2650000.0) }, [(byte)'B']);
        // A points CSV with a header row; the second point's z is 11.
        File.WriteAllText(Path.Combine(dir, "pts.csv"), "x,y,z\n250000,2650000,10.5\n250010,2650000,11\n");
        const string toml = "[project]\nname = \"A\"\n\n[terrain]\nboundary_shp = \"b.shp\"\npoints_csv = \"pts.csv\"\n";
        var ops = new JsonArray(new JsonObject { ["op"] = "shapefile_to_explicit", ["path"] = "terrain.boundary_shp" },
                                new JsonObject { ["op"] = "shapefile_to_explicit", ["path"] = "terrain.points" });
        // Relative file names in the TOML resolve against dir, passed here as the project folder.
        var env = EngineService.EditToml(toml, ops.ToJsonString(), dir);
        Assert.True(env.Ok, env.Error);
        // The edited text is parsed back through the core's TOML reader to check the values.
        var terrain = JsonNode.Parse(Native.TomlToJson(env.Text!, out _)!)!["terrain"]!;
        // The five-point closed ring becomes four vertices with the repeated closing point
        // dropped; vertex 2 is the (250010, 2650010) corner.
        Assert.Equal(4, terrain["boundary"]!.AsArray().Count);
        Assert.Equal(250010.0, (double)terrain["boundary"]![2]![0]!);
        Assert.Equal(11.0, (double)terrain["points"]![1]![2]!);
        // The file references are removed once their contents are written inline.
        Assert.Null(terrain["boundary_shp"]);
        Assert.Null(terrain["points_csv"]);

        // A missing source file fails the edit and names the op's path as the error field.
        var bad = EngineService.EditToml("[terrain]\nboundary_shp = \"gone.shp\"\n", "[{\"op\":\"shapefile_to_explicit\",\"path\":\"terrain.boundary_shp\"}]", dir);
        Assert.False(bad.Ok);
        Assert.Equal("terrain.boundary_shp", bad.ErrorField);
    }

    /// <summary>A 4×3 RGB TIFF with GeoTIFF tags (pixel scale, tie point at the top-left, EPSG code) or none.</summary>
    private static void WriteGeoTiff(string path, (double X0, double Y0, double S)? geo, int epsg)
    {
        // Baseline tags, each SHORT (type 3) or LONG (type 4): 4 by 3 pixels, 8 bits, one sample,
        // and a single strip of 12 bytes at byte 8; they are listed in ascending tag order, as
        // TIFF requires.
        var tags = new List<(ushort Tag, ushort Type, int Count, byte[] Data)>
        {
            (256, 3, 1, BitConverter.GetBytes((ushort)4)), (257, 3, 1, BitConverter.GetBytes((ushort)3)),
            (258, 3, 1, BitConverter.GetBytes((ushort)8)), (262, 3, 1, BitConverter.GetBytes((ushort)1)),
            (273, 4, 1, BitConverter.GetBytes(8)), (277, 3, 1, BitConverter.GetBytes((ushort)1)),
            (278, 3, 1, BitConverter.GetBytes((ushort)3)), (279, 4, 1, BitConverter.GetBytes(12)),
        };
        // Raw bytes of doubles, since GeoTIFF stores the pixel scale and the tie point as DOUBLE
        // (type 12).
        byte[] F64(params double[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        if (geo is { } g)
        {
            // ModelPixelScale (S, S, 0) and a ModelTiepoint tying raster (0, 0, 0) to model (X0,
            // Y0, 0), the outer top-left corner.
            tags.Add((33550, 12, 3, F64(g.S, g.S, 0)));
            tags.Add((33922, 12, 6, F64(0, 0, 0, g.X0, g.Y0, 0)));
            // GeoKeyDirectory: version 1, revision 1.0, two keys; key 1024 set to 1 marks a
            // projected model and key 3072 holds the EPSG code, which must fit a ushort.
            tags.Add((34735, 3, 12, new ushort[] { 1, 1, 0, 2, 1024, 0, 1, 1, 3072, 0, 1, (ushort)epsg }.SelectMany(BitConverter.GetBytes).ToArray()));
        }
        // Out-of-line values start after the entries; with the three geo tags, 11 entries give 8 +
        // 12 + 2 + 132 + 4 = 158.
        int dataAt = 8 + 12 + 2 + tags.Count * 12 + 4;                      // header, pixels, IFD, then tag data
        var ifd = new List<byte>(BitConverter.GetBytes((ushort)tags.Count));
        var data = new List<byte>();
        foreach (var (tag, type, count, bytes) in tags)
        {
            ifd.AddRange(BitConverter.GetBytes(tag)); ifd.AddRange(BitConverter.GetBytes(type)); ifd.AddRange(BitConverter.GetBytes(count));
            // Values of four bytes or fewer sit inside the entry, zero-padded; longer ones get an
            // offset into the data area, which grows in tag order.
            if (bytes.Length <= 4) ifd.AddRange(bytes.Concat(new byte[4 - bytes.Length]));
            else { ifd.AddRange(BitConverter.GetBytes(dataAt + data.Count)); data.AddRange(bytes); }
        }
        // A next-IFD offset of 0 makes this the only IFD.
        ifd.AddRange(new byte[4]);
        // Little-endian header with magic 42 and the IFD at byte 20, right after the 12 zero pixel
        // bytes.
        File.WriteAllBytes(path, [(byte)'I', (byte)'I', 42, 0, 20, 0, 0, 0, .. new byte[12], .. ifd, .. data]);
    }

    [Fact]
    public void OrthoGeoTiff_GeorefComesFromItsOwnTags()
    {
        var dir = TempDir();
        // Top-left corner at (254300, 2681480) with 0.5 m pixels in EPSG:3826.
        WriteGeoTiff(Path.Combine(dir, "o.tif"), (254300, 2681480, 0.5), 3826);
        var (xform, crs) = TacticalOrthoDrapeService.ReadGeoTiffGeoref(Path.Combine(dir, "o.tif"));
        // The six world-file terms are the x step, two zero rotations, a negative y step because
        // rows run south, and a point 0.25 m (half a pixel) in from the corner in each direction.
        Assert.Equal((0.5, 0.0, 0.0, -0.5, 254300.25, 2681479.75), xform);     // world file: the top-left pixel's centre
        Assert.Equal("EPSG:3826", crs);

        WriteGeoTiff(Path.Combine(dir, "n.tif"), null, 0);
        // Without the pixel-scale tag the reader throws InvalidDataException naming it.
        var ex = Assert.Throws<InvalidDataException>(() => TacticalOrthoDrapeService.ReadGeoTiffGeoref(Path.Combine(dir, "n.tif")));
        Assert.Contains("ModelPixelScale", ex.Message);
    }

    [Fact]
    public void IfcImport_MeshesProductsInMetres()
    {
        // A minimal IFC4 file in millimetres: one wall placed at (1000, 2000, 0) mm, with a 4000 ×
        // 200 mm rectangle extruded 3000 mm along z.
        var path = Path.Combine(TempDir(), "wall.ifc");
        File.WriteAllText(path, """
            ISO-10303-21;
            HEADER;
            FILE_DESCRIPTION((''),'2;1');
            FILE_NAME('wall.ifc','2026-01-01T00:00:00',(''),(''),'','','');
            FILE_SCHEMA(('IFC4'));
            ENDSEC;
            DATA;
            #1=IFCPROJECT('0001',$,'P',$,$,$,$,(#20),#10);
            #10=IFCUNITASSIGNMENT((#11));
            #11=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
            #20=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#21,$);
            #21=IFCAXIS2PLACEMENT3D(#22,$,$);
            #22=IFCCARTESIANPOINT((0.,0.,0.));
            #40=IFCWALL('0004',$,'Wall A',$,$,#41,#50,$,$);
            #41=IFCLOCALPLACEMENT($,#42);
            #42=IFCAXIS2PLACEMENT3D(#43,$,$);
            #43=IFCCARTESIANPOINT((1000.,2000.,0.));
            #50=IFCPRODUCTDEFINITIONSHAPE($,$,(#51));
            #51=IFCSHAPEREPRESENTATION(#20,'Body','SweptSolid',(#52));
            #52=IFCEXTRUDEDAREASOLID(#53,#21,#56,3000.);
            #53=IFCRECTANGLEPROFILEDEF(.AREA.,$,#54,4000.,200.);
            #54=IFCAXIS2PLACEMENT2D(#55,$);
            #55=IFCCARTESIANPOINT((0.,0.));
            #56=IFCDIRECTION((0.,0.,1.));
            ENDSEC;
            END-ISO-10303-21;
            """);
        var model = TacticalBimAlignAndClashManager.ReadIfcThroughCore(path);
        // The mesh name joins the IFC type and the product's name.
        var mesh = Assert.Single(model.Meshes);
        Assert.Equal("IfcWall Wall A", mesh.Name);
        Assert.Equal(TacticalBimAlignAndClashManager.BimUnitKind.MeterSourceLocal, model.DeclaredUnit);
        // Pos is flat x, y, z triples, so the index modulo 3 picks each axis.
        var xs = mesh.Pos.Where((_, i) => i % 3 == 0).ToArray();
        var zs = mesh.Pos.Where((_, i) => i % 3 == 2).ToArray();
        Assert.Equal(-1.0, xs.Min(), 1e-9);                                    // 4 m wall centred at x = 1 m
        Assert.Equal(3.0, xs.Max(), 1e-9);
        // The extrusion is 3000 mm deep from z = 0, so the top is at 3 m.
        Assert.Equal(3.0, zs.Max(), 1e-9);
        Assert.Equal(36, mesh.Idx.Length);                                     // a box: 12 triangles
        // A missing file also surfaces as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TacticalBimAlignAndClashManager.ReadIfcThroughCore(path + ".missing"));
    }
}
