/*
 * Calls the native core through Native's JSON-returning methods. It checks reference tables, run
 * results driven by a Horner station pick, the seismic lookup, the photo table and the benchmark
 * report. Each reply is parsed in a using block. Values that must outlive their document are
 * Clone()d first, because a JsonElement is invalid once its JsonDocument is disposed.
 */
using System.Text.Json;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The core's reference tables, seismic lookup, site photo table and benchmark report, read
/// as the parameter pickers, the reference wizard and the Core menu's handlers read them.</summary>
public class RefDataTests
{
    // A JPEG holding only an EXIF GPS block: N 25.033°, E 121.5654°, image bearing 90°.
    private const string GeotaggedJpeg = "FFD8FFE1009C45786966000049492A0008000000010025880400010000001A00000000000000050001000200020000004E00000002000500030000005C00000003000200020000004500000004000500030000007400000011000500010000008C00000000000000DAD103001027000000000000010000000000000001000000A68C120010270000000000000100000000000000010000005A00000001000000FFD9";

    [Fact]
    public void RefData_GivesStationsWithCoordinatesAndRainQualification()
    {
        // Some Horner row must carry a station x coordinate and a non-empty list of distributions.
        // The caveat text warns against design use.
        using var horner = JsonDocument.Parse(Native.RefData("horner_stations"));
        var rows = horner.RootElement.GetProperty("rows").EnumerateArray().ToList();
        Assert.Contains(rows, x => x.GetProperty("station").TryGetProperty("x", out _) && RefNames.List(x, "dists").Count > 0);
        Assert.Contains("不可用於設計", horner.RootElement.GetProperty("caveat").GetString());

        // A rainfall station qualifies with 15 years or more and a clear QA flag.
        using var rain = JsonDocument.Parse(Native.RefData("rain_p"));
        // The rule is checked row by row: qualified must equal (n_years present and at least 15)
        // and no "qa" property. For example, 20 years with a qa entry is unqualified, and so is 12
        // years with none.
        foreach (var x in rain.RootElement.GetProperty("rows").EnumerateArray())
        {
            var st = x.GetProperty("station");
            bool years = st.TryGetProperty("n_years", out var ny) && ny.GetInt32() >= 15;
            Assert.Equal(years && !x.TryGetProperty("qa", out _), x.GetProperty("qualified").GetBoolean());
        }

        using var km = JsonDocument.Parse(Native.RefData("km"));
        Assert.All(km.RootElement.GetProperty("rows").EnumerateArray(), x => Assert.True(x.GetProperty("value").GetDouble() > 0));
        // An unknown table name returns ok false rather than throwing.
        using var none = JsonDocument.Parse(Native.RefData("nothing"));
        Assert.False(none.RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void Run_HornerStationPickGivesTheStationsRainfall()
    {
        // What the parameter panel's Horner picker writes, with no explicit outflow.horner table.
        static List<(int Rp, double Peak)> Peaks(string pick)
        {
            // The run is built from TOML text with "." as the base folder. TakeJson returns the
            // results, from which each runoff entry's return period and post-development peak are
            // read.
            using var run = Native.PrepareRun("[project]\nname = \"S\"\n[outflow]\narea_ha = 2.0\nhorner_station = " + pick + "\n", ".", null);
            using var doc = JsonDocument.Parse(run.TakeJson());
            return doc.RootElement.GetProperty("results").GetProperty("outflow").GetProperty("runoff").EnumerateArray()
                .Select(r => (r.GetProperty("t_rp").GetInt32(), r.GetProperty("post").GetProperty("peak_cms").GetDouble())).ToList();
        }

        // Taipei's sample Gumbel rows for 2, 5 and 10 years; 10 years: i = 1620 / (10 + 30)^0.62, Q = 0.9·i·A/360.
        var taipei = Peaks("{ id = \"466920\", distribution = \"Gumbel\" }");
        Assert.Equal(new[] { 2, 5, 10 }, taipei.Select(x => x.Rp));
        // At 10 years, 10 + 30 = 40 and 40^0.62 ≈ 9.847, so i ≈ 164.5. Then Q = 0.9·164.5·2.0/360
        // ≈ 0.822 cms, checked to 3 decimals.
        Assert.Equal(0.9 * (1620.0 / Math.Pow(40.0, 0.62)) * 2.0 / 360, taipei[2].Peak, 3);
        Assert.True(Peaks("{ id = \"467571\", distribution = \"Gumbel\" }")[2].Peak < taipei[2].Peak);

        // An explicit row wins for its return period; the station fills the others it is asked for.
        var mixed = Peaks("{ id = \"466920\", distribution = \"Gumbel\", return_periods = [10, 25] }\n"
            + "[[outflow.horner]]\nreturn_period = 10\na = 3000.0\nb = 30.0\nc = 0.62");
        // The periods follow return_periods. The explicit 10-year row replaces the station's:
        // 3000/9.847 ≈ 304.7, giving Q ≈ 1.523 cms. The 25-year row comes from the station.
        Assert.Equal(new[] { 10, 25 }, mixed.Select(x => x.Rp));
        Assert.Equal(0.9 * (3000.0 / Math.Pow(40.0, 0.62)) * 2.0 / 360, mixed[0].Peak, 3);
    }

    [Fact]
    public void Run_SwcHornerStationPickGivesTheDitchesIntensity()
    {
        // What the parameter panel's picker (or the New project dialog's SWC template) writes to [swc.rainfall].
        static JsonElement Ditch(string id)
        {
            // Builds a minimal project with one rectangular ditch whose rational inputs use the
            // rainfall station chosen under [swc.rainfall].
            using var run = Native.PrepareRun("[project]\nname = \"D\"\n[swc.rainfall]\nhorner_station = { id = \"" + id
                + "\", distribution = \"Gumbel\" }\n[[swc.ditches]]\nname = \"U1\"\nsection = { shape = \"rectangular\", width = 0.6 }\n"
                + "rational = { area_ha = 1.2, c = 0.9, tc_min = 10.0, return_period = 25 }\n", ".", null);
            using var doc = JsonDocument.Parse(run.TakeJson());
            // Each ditch's result is itself an array, so [0][0] is the first row of the first
            // ditch. It is cloned before the document is disposed.
            return doc.RootElement.GetProperty("results").GetProperty("swc").GetProperty("ditches")[0][0].Clone();
        }

        // Taipei's sample 25-year Gumbel row: i = 1860 / (10 + 32)^0.61, Q = C·i·A/360.
        Assert.Equal(0.9 * (1860.0 / Math.Pow(42.0, 0.61)) * 1.2 / 360, Ditch("466920").GetProperty("design_q_cms").GetDouble(), 3);
        // A station the table doesn't have gives no intensity, and the ditch's row says so.
        var unknown = Ditch("000000");
        // An unknown station yields zero flow instead of an error, and the note must name the
        // missing id.
        Assert.Equal(0.0, unknown.GetProperty("design_q_cms").GetDouble());
        Assert.Contains("000000", unknown.GetProperty("note").GetString());
    }

    [Fact]
    public void Seismic_SpectrumFollowsVs30AndFaultDistance()
    {
        using var places = JsonDocument.Parse(Native.SeismicPlaces());
        var county = places.RootElement.GetProperty("places").EnumerateArray().First(c => c.GetProperty("name").GetString() == "新竹縣");
        var town = county.GetProperty("towns")[0];
        // Single throws unless this town lists exactly one fault, so the later checks rely on
        // that.
        string fault = RefNames.List(town, "faults").Single();

        // The local function closes over the chosen town, checks ok and clones the root so it
        // outlives the parsed document.
        JsonElement Look(double vs30, string? faults)
        {
            using var doc = JsonDocument.Parse(Native.Seismic("新竹縣", town.GetProperty("name").GetString()!, null, vs30, faults));
            Assert.True(doc.RootElement.GetProperty("ok").GetBoolean());
            return doc.RootElement.Clone();
        }

        var firm = Look(300, null);
        var site = firm.GetProperty("site");
        var sp = firm.GetProperty("spectrum");
        double ssd = site.GetProperty("coefs").GetProperty("ss_d").GetDouble();
        // With no fault distances given, sds must equal fa_d × ss_d, and the one fault is reported
        // as missing its distance.
        Assert.Equal(sp.GetProperty("fa_d").GetDouble() * ssd, sp.GetProperty("sds").GetDouble(), 3);
        Assert.Equal(fault, RefNames.List(site, "missing_distance").Single());

        // A near fault raises the adopted coefficients; a softer site amplifies S1.
        var near = Look(200, $"[{{\"fault\":\"{fault}\",\"r_km\":2}}]");
        Assert.True(near.GetProperty("site").GetProperty("coefs").GetProperty("ss_d").GetDouble() > ssd);
        Assert.True(near.GetProperty("spectrum").GetProperty("fv_d").GetDouble() > 1);

        // A NaN Vs30 means none was given. The result asks for one and omits the spectrum.
        var noVs = Look(double.NaN, null);
        Assert.True(noVs.GetProperty("need_vs30").GetBoolean());
        Assert.False(noVs.TryGetProperty("spectrum", out _));
    }

    [Fact]
    public void Seismic_TaipeiTownNeedsLiAndBasinGivesSpectrum()
    {
        // For this Taipei town a li (village) is required; without it ok is false.
        using var missing = JsonDocument.Parse(Native.Seismic("臺北市", "士林區", null, double.NaN, null));
        Assert.False(missing.RootElement.GetProperty("ok").GetBoolean());

        using var doc = JsonDocument.Parse(Native.Seismic("臺北市", "士林區", "天母里", double.NaN, null));
        var root = doc.RootElement;
        Assert.Equal(JsonValueKind.String, root.GetProperty("site").GetProperty("basin").ValueKind);
        var sp = root.GetProperty("spectrum");
        // With the li given, the site reports a basin, and sd1 must equal sds × t0d.
        Assert.Equal(sp.GetProperty("sds").GetDouble() * sp.GetProperty("t0d").GetDouble(), sp.GetProperty("sd1").GetDouble(), 3);
    }

    [Fact]
    public void PhotoTable_ReadsGpsGroupsAndSkips()
    {
        // CreateTempSubdirectory returns a new, uniquely named folder on each call.
        var dir = Directory.CreateTempSubdirectory("photos").FullName;
        var a = Path.Combine(dir, "a.jpg");
        var b = Path.Combine(dir, "b.jpg");
        File.WriteAllBytes(a, Convert.FromHexString(GeotaggedJpeg));
        File.WriteAllBytes(b, Convert.FromHexString(GeotaggedJpeg));
        // Two identical geotagged files are sent, plus a path that was never written.
        using var doc = JsonDocument.Parse(Native.PhotoTableJson(JsonSerializer.Serialize(new[] { a, b, Path.Combine(dir, "gone.jpg") })));
        var root = doc.RootElement;
        var gps = root.GetProperty("rows")[0].GetProperty("gps");
        Assert.Equal(25.033, gps.GetProperty("lat_deg").GetDouble(), 4);
        Assert.Equal(121.5654, gps.GetProperty("lon_deg").GetDouble(), 4);
        // Both photos share one position, so they fall into a single group of indices 0 and 1.
        Assert.Equal(new[] { 0, 1 }, root.GetProperty("groups")[0].EnumerateArray().Select(i => i.GetInt32()));
        // The missing file is reported under skipped with an error message rather than failing the
        // whole table.
        Assert.False(string.IsNullOrEmpty(root.GetProperty("skipped")[0].GetProperty("error").GetString()));
    }

    [Fact]
    public void VerifyBenchmarks_RunsBundledCasesAndWritesReport()
    {
        // The "benchmarks" subfolder does not exist yet, so the report call must create it before
        // writing benchmarks.md.
        var outDir = Path.Combine(Directory.CreateTempSubdirectory("bench").FullName, "benchmarks");
        using var doc = JsonDocument.Parse(Native.VerifyBenchmarksJson(outDir, false));
        var root = doc.RootElement;
        var summary = root.GetProperty("summary");
        Assert.True(summary.GetProperty("total").GetInt32() >= 3);
        // Every bundled case must pass, and there must be one row per case.
        Assert.Equal(summary.GetProperty("total").GetInt32(), summary.GetProperty("passed").GetInt32());
        Assert.True(root.GetProperty("all_passed").GetBoolean());
        Assert.Equal(summary.GetProperty("total").GetInt32(), root.GetProperty("rows").GetArrayLength());
        Assert.True(File.Exists(Path.Combine(outDir, "benchmarks.md")));
    }
}
