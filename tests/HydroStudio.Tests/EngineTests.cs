/*
 * Exercises the native core's wrappers against one small two-node project: TOML-to-JSON
 * conversion, batched TOML edits, the parameter schema, new-element templates and project checks.
 * It also covers prepared runs with progress, cancellation and a refused export, the licence
 * queries, the error-formatting and verdict rules of the response contracts, and signoff and
 * snapshot operations. Several tests switch the global UI language and restore it in a finally
 * block. The assembly attribute below keeps those switches from reaching tests in other classes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio.Contracts;
using HydroStudio.Services;
using Xunit;

// Some tests switch the global UI language (UiI18n.CurrentLanguage) and the map projection for a
// moment, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HydroStudio.Tests;

/// <summary>The core's wrappers (Native, EngineService, contracts) against hy_ffi.dll beside the tests.</summary>
public class EngineTests
{
    /// <summary>
    /// The values are relied on below: z = 1.5 makes a non-integer number and count = 3 an integer.
    /// The ids A and B become a duplicate when B is renamed. Changing z = 1.5 makes a confirmed
    /// signoff stale and gives the snapshot diff its change.
    /// </summary>
    private const string Project = "[project]\nname = \"Demo\"\n\n[[nodes]]\nid = \"A\"\nz = 1.5\ncount = 2\n\n[[nodes]]\nid = \"B\"\nz = 2.0\ncount = 3\n";

    [Fact]
    public void TomlToJson_ConvertsAndReportsErrors()
    {
        // On success the error comes back as an empty string rather than null.
        var json = Native.TomlToJson(Project, out var error);
        Assert.Equal("", error);
        var root = JsonNode.Parse(json!)!;
        Assert.Equal("Demo", (string?)root["project"]!["name"]);
        Assert.Equal(1.5, (double)root["nodes"]![0]!["z"]!);

        // Invalid TOML gives a null result and an error that names TOML.
        Assert.Null(Native.TomlToJson("a = = 1", out error));
        Assert.Contains("TOML", error);
    }

    [Fact]
    public void EditToml_AppliesBatchOrFailsWithField()
    {
        // The ops apply in order: after the append the list is A, B, C, and removing index 0 then
        // drops A, leaving B and C.
        var ops = new JsonArray(
            new JsonObject { ["op"] = "set", ["path"] = "project.name", ["value"] = "Renamed" },
            new JsonObject { ["op"] = "append", ["path"] = "nodes", ["value"] = new JsonObject { ["id"] = "C", ["z"] = 3.0 } },
            new JsonObject { ["op"] = "remove", ["path"] = "nodes.0" });
        var env = EngineService.EditToml(Project, ops.ToJsonString(), ".");
        Assert.True(env.Ok);
        var root = JsonNode.Parse(Native.TomlToJson(env.Text!, out _)!)!;
        Assert.Equal("Renamed", (string?)root["project"]!["name"]);
        Assert.Equal(new[] { "B", "C" }, root["nodes"]!.AsArray().Select(n => (string?)n!["id"]));

        // Index 9 lies outside the two-node list, so the whole batch fails with no text. The
        // failing path is reported both in ErrorField and in the formatted message.
        var bad = EngineService.EditToml(Project, "[{\"op\":\"remove\",\"path\":\"nodes.9\"}]", ".");
        Assert.False(bad.Ok);
        Assert.Null(bad.Text);
        Assert.Equal("nodes.9", bad.ErrorField);
        Assert.Contains("nodes.9", bad.FormatError());
    }

    [Fact]
    public void ParamSchema_DerivesLeavesAndExtraPaths()
    {
        // A path passed in that the file lacks still comes back as a leaf, marked InFile false.
        var env = EngineService.GetParamSchema(Project, new[] { "swc.extra_m" });
        Assert.True(env.Ok);
        var z = env.Leaves.Single(l => l.Path == "nodes.0.z");
        Assert.Equal("number", z.Kind);
        // 1.5 is a number but not an integer, while count = 3 is an integer; the nodes array
        // itself is a leaf of kind list.
        Assert.False(z.Integer);
        Assert.True(env.Leaves.Single(l => l.Path == "nodes.1.count").Integer);
        Assert.Equal("list", env.Leaves.Single(l => l.Path == "nodes").Kind);
        Assert.False(env.Leaves.Single(l => l.Path == "swc.extra_m").InFile);
    }

    [Fact]
    public void NewElementAndCheckProject_FollowTheArray()
    {
        // The call returns the envelope together with a JsonDocument that the caller must dispose.
        // The new nodes element offers count as a field, matching the existing elements.
        var (env, doc) = EngineService.GetNewElementDoc(Project, "nodes");
        using (doc)
        {
            Assert.True(env.Ok);
            Assert.Contains(env.Fields, f => f.Key == "count");
        }
        Assert.True(EngineService.CheckProject(Project, ".").Ok);
        // Renaming B to A duplicates an id, and the error points at the second node's id.
        var dup = EngineService.CheckProject(Project.Replace("id = \"B\"", "id = \"A\""), ".");
        Assert.False(dup.Ok);
        Assert.Equal("nodes.1.id", dup.ErrorField);
    }

    [Fact]
    public void PreparedRun_GivesEnvelopeProgressAndTakesJsonOnce()
    {
        using var ctl = new Native.RunControl();
        // Without a control there is no progress to read.
        Assert.Null(EngineService.TryReadProgress(null));
        // The overrides set project.name to Over for this run only, and the results must show Over
        // rather than the file's Demo.
        using var run = Native.PrepareRunCtl(Project, ".", "{\"set\":{\"project.name\":\"Over\"},\"unset\":[]}", ctl);
        using var doc = JsonDocument.Parse(run.TakeJson());
        // TakeJson hands over the envelope once; a second call gives an empty string.
        Assert.Equal("", run.TakeJson());
        var err = EngineService.ExtractError(doc.RootElement);
        Assert.True(err.Ok);
        Assert.False(err.Cancelled);
        Assert.Equal("Over", doc.RootElement.GetProperty("results").GetProperty("project").GetProperty("name").GetString());
        // The keys ShowResults and BuildOverview read with GetProperty on every run.
        foreach (var key in new[] { "markdown", "scene", "files" }) Assert.True(doc.RootElement.TryGetProperty(key, out _), key);
        // A location the file never sets comes back as an empty string, not a missing key.
        Assert.Equal("", doc.RootElement.GetProperty("results").GetProperty("project").GetProperty("location").GetString());
        var progress = EngineService.TryReadProgress(ctl);
        Assert.NotNull(progress);
        // A finished run reports progress fraction 1.0.
        Assert.Equal(1.0, progress!.Fraction);

        // Unlicensed, the envelope is not exportable: the export refuses (ExportPreparedAsync reads
        // it through ExtractError) in the core's licence wording, and writes nothing.
        Assert.False(doc.RootElement.GetProperty("exportable").GetBoolean());
        // A fresh directory name lets the test check afterwards that the refused export created
        // nothing.
        var dir = Path.Combine(Path.GetTempPath(), "hy_export_" + Guid.NewGuid().ToString("N"));
        using var files = JsonDocument.Parse(run.Export(dir));
        var refused = EngineService.ExtractError(files.RootElement);
        Assert.False(refused.Ok);
        Assert.Equal("unlicensed", refused.ErrorCode);
        // The refusal message carries the overridden project name in full-width parentheses.
        Assert.Contains("（Over）", refused.FormatError());
        Assert.False(Directory.Exists(dir));
        // The language is global state, so it is saved here and restored in finally even if an
        // assert fails.
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "en";
            // Localize turns the core's message into the English wording for the current language.
            Assert.StartsWith("The trial edition can load real external project terrain (Over)", CoreLicenseText.Localize(refused.FormatError()));
        }
        finally { UiI18n.CurrentLanguage = saved; }
    }

    [Fact]
    public void Run_ReadsAShapefileDroppedOnAScratchpad()
    {
        // A site outline (written as CoreGeoTests writes its shapefiles) dropped on a scratchpad as the
        // site boundary: the draft names it in flood2d.site_shp.
        var dir = Directory.CreateTempSubdirectory("hs-drop").FullName;
        var shp = Path.Combine(dir, "site");
        // The five points close a 100 m × 60 m rectangle (the last repeats the first), which gives
        // the 6000 m² area asserted below.
        CoreGeoTests.WritePolygonShp(shp, new[] { (250000.0, 2650000.0), (250000.0, 2650060.0), (250100.0, 2650060.0), (250100.0, 2650000.0), (250000.0, 2650000.0) }, [(byte)'S']);
        // The draft names the shapefile in flood2d.site_shp; the two out values are not needed
        // here.
        var draft = ScratchpadManager.BuildVectorDropToml(shp + ".shp", ScratchpadManager.SniffVectorFile(shp + ".shp"), VectorDropRole.SiteBoundary, out _, out _);
        // The run is prepared in the temporary folder so the draft's relative shapefile name
        // resolves. The root is cloned because the document is disposed on return.
        JsonElement Run(string toml)
        {
            using var run = Native.PrepareRun(toml, dir, null);
            using var doc = JsonDocument.Parse(run.TakeJson());
            return doc.RootElement.Clone();
        }

        var flood = Run(draft).GetProperty("results").GetProperty("flood2d");
        Assert.Equal(6000.0, flood.GetProperty("site_area_m2").GetDouble(), 3);
        // As after the "convert to explicit values" edit, which the run doesn't need first.
        var converted = EngineService.EditToml(draft, "[{\"op\":\"shapefile_to_explicit\",\"path\":\"flood2d.site_shp\"}]", dir);
        // Converting the shapefile to explicit values must leave the flood2d results identical,
        // compared as raw JSON text.
        Assert.Equal(Run(converted.Text!).GetProperty("results").GetProperty("flood2d").GetRawText(), flood.GetRawText());

        // Pointing at an absent file fails the run, and the error names the field that references
        // it.
        var missing = EngineService.ExtractError(Run(draft.Replace("site.shp", "gone.shp")));
        Assert.False(missing.Ok);
        Assert.Contains("flood2d.site_shp", missing.FormatError());
    }

    [Fact]
    public void CancelledRun_ReportsCancelledAndDisposedControlIsInert()
    {
        // Cancelling before the run is prepared makes the run report cancelled instead of results.
        var ctl = new Native.RunControl();
        ctl.Cancel();
        using (var run = Native.PrepareRunCtl(Project, ".", null, ctl))
        using (var doc = JsonDocument.Parse(run.TakeJson()))
        {
            var err = EngineService.ExtractError(doc.RootElement);
            Assert.False(err.Ok);
            Assert.True(err.Cancelled);
        }
        // After Dispose the control is inert: token 0, empty progress text, and no parsed
        // progress.
        ctl.Dispose();
        Assert.Equal(0UL, ctl.Token);
        Assert.Equal("", ctl.Progress());
        Assert.Null(EngineService.TryReadProgress(ctl));
    }

    [Fact]
    public void Licence_AnswersUnlicensed()
    {
        // Every licence query answers unlicensed: no tier, no export entitlement and no UI unlock,
        // and RequireFile throws InvalidOperationException.
        using var doc = JsonDocument.Parse(Native.LicenseStatus(true));
        Assert.Equal("unlicensed", doc.RootElement.GetProperty("status").GetString());
        Assert.False(Native.IsCurrentlyLicensed(out var tier));
        Assert.Equal("", tier);
        Assert.False(Native.ToolExportEntitled("any"));
        Assert.False(Native.UnlockUiSession());
        Assert.Throws<InvalidOperationException>(() => Native.RequireFile("x.toml"));
    }

    [Fact]
    public void ResponseContracts_ErrorTextAndVerdictRules()
    {
        // When the error text does not mention the field, the formatted message adds it and starts
        // with "[". When it already names the field, the text is returned unchanged. With no error
        // at all, the given fallback is returned.
        var withField = JsonSerializer.Deserialize<FfiResponseBase>("{\"ok\":false,\"error\":\"bad value\",\"error_field\":\"a.b\"}")!;
        Assert.Contains("a.b", withField.FormatError());
        Assert.StartsWith("[", withField.FormatError());
        var named = new FfiResponseBase { Error = "a.b is bad", ErrorField = "a.b" };
        Assert.Equal("a.b is bad", named.FormatError());
        Assert.Equal("fallback", new FfiResponseBase().FormatError("fallback"));
        // An empty status with Pass true gives pass, and an unrecognised status with Pass false
        // gives fail.
        Assert.Equal("pass", new ToolCheckDto { Status = "", Pass = true }.Verdict);
        Assert.Equal("fail", new ToolCheckDto { Status = "weird", Pass = false }.Verdict);
        Assert.True(new ToolCheckDto { Status = "undetermined" }.IsUndetermined);
    }

    [Fact]
    public void SignoffAndSnapshots_ConfirmStaleAndNodesBesideProject()
    {
        // Confirming one path with a basis counts one parameter and returns project text that
        // carries the signoff.
        using var confirmed = JsonDocument.Parse(Native.SignoffJson(Project,
            "{\"op\":\"confirm\",\"paths\":[\"nodes.0.z\"],\"basis\":\"BH-1\",\"by\":\"me\"}"));
        Assert.Equal(1, confirmed.RootElement.GetProperty("count").GetInt32());
        string State(string toml) => JsonDocument.Parse(Native.SignoffJson(toml, "{\"op\":\"status\"}")).RootElement
            .GetProperty("report").GetProperty("params").EnumerateArray().First(r => r.GetProperty("path").GetString() == "nodes.0.z")
            .GetProperty("state").GetString()!;
        var text = confirmed.RootElement.GetProperty("text").GetString()!;
        Assert.Equal("confirmed", State(text));
        // Changing the confirmed value in the text turns its state from confirmed to stale.
        Assert.Equal("stale", State(text.Replace("z = 1.5", "z = 1.75")));

        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hy_snap_" + Guid.NewGuid().ToString("N"))).FullName;
        var proj = Path.Combine(dir, "site.toml");
        File.WriteAllText(proj, Project);
        string Id(string json) => JsonDocument.Parse(json).RootElement.GetProperty("node").GetProperty("id").GetString()!;
        // Two snapshots are taken around an edit of z; the list's second node has the first as its
        // parent.
        var a = Id(Native.SnapshotJson(proj, "{\"op\":\"create\",\"kind\":\"working\"}"));
        File.WriteAllText(proj, Project.Replace("z = 1.5", "z = 1.75"));
        var b = Id(Native.SnapshotJson(proj, "{\"op\":\"create\",\"kind\":\"submitted\"}"));
        using var list = JsonDocument.Parse(Native.SnapshotJson(proj, "{\"op\":\"list\"}"));
        Assert.Equal(a, list.RootElement.GetProperty("nodes")[1].GetProperty("parent").GetString());
        // The diff between the two snapshots names the changed path in its markdown.
        using var diff = JsonDocument.Parse(Native.SnapshotJson(proj, new JsonObject { ["op"] = "diff", ["a"] = a, ["b"] = b }.ToJsonString()));
        Assert.Contains("nodes.0.z", diff.RootElement.GetProperty("markdown").GetString());
        // The browser's "open snapshot folder" looks for <name>.history beside the project file.
        Assert.True(Directory.Exists(Path.Combine(dir, "site.history")));
        Directory.Delete(dir, true);
    }
}
