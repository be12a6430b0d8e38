/*
 * Checks that the core's TOML editor leaves untouched text as it was: saving without edits, set
 * and unset, appends, renames and new tables. It also checks that reading follows TOML 1.0.
 * Further tests cover the parameter schema and the new-element field lists, and one runs a project
 * whose first culvert was added through them. Edit applies a JSON op list and fails the test on
 * any error; results are compared as exact text or parsed back through Native.TomlToJson.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio.Services;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The core's TOML reading and text-keeping edits, schema and new-element answers, through EngineService and Native.</summary>
public class CoreTomlTests
{
    /// <summary>
    /// Fixture with comments, a placeholder marker, arrays of tables nested three deep and inline
    /// point arrays, so edits can be compared against exact text.
    /// </summary>
    private const string Project =
        "# Site study\n[project]\nname = \"Demo\"  # shown in the report\nrate = 1.5\n\n" +
        "# @placeholder: swc.recurrence_yr\n[swc]\nrecurrence_yr = 50\n\n" +
        "[[swc.slopes]]\nname = \"S1\"\n[swc.slopes.model]\nground = [[0, 0], [10, 5.5]]\n\n" +
        "[[swc.slopes.model.supports]]\nkind = \"nail\"\nhead = [5, 2.5]\nend = [1, 0.5]\n";

    private static string Edit(string toml, params JsonObject[] ops)
    {
        // Ops go as one JSON array; the folder is "." because these texts refer to no files.
        var env = EngineService.EditToml(toml, new JsonArray(ops).ToJsonString(), ".");
        Assert.True(env.Ok, env.Error);
        return env.Text!;
    }

    [Fact]
    public void Save_WithoutEditsKeepsTheFileByteForByte()
    {
        // CRLF line ends must survive an empty op list unchanged.
        var crlf = Project.Replace("\n", "\r\n");
        Assert.Equal(crlf, Edit(crlf));
    }

    [Fact]
    public void SetAndUnset_ChangeOnlyTheirKeysText()
    {
        // Paths are dotted, and numeric parts index arrays of tables and inline arrays alike;
        // unset removes the whole key line.
        var text = Edit(Project,
            new JsonObject { ["op"] = "set", ["path"] = "project.rate", ["value"] = 3.2 },
            new JsonObject { ["op"] = "set", ["path"] = "swc.slopes.0.model.supports.0.end.1", ["value"] = 0.75 },
            new JsonObject { ["op"] = "unset", ["path"] = "swc.slopes.0.name" });
        // The expected text is the original with just these three spans changed.
        Assert.Equal(Project.Replace("rate = 1.5", "rate = 3.2").Replace("[1, 0.5]", "[1, 0.75]").Replace("name = \"S1\"\n", ""), text);
    }

    [Fact]
    public void StructuralOps_TouchOnlyTheirTable()
    {
        var text = Edit(Project,
            new JsonObject { ["op"] = "append", ["path"] = "swc.slopes.0.model.supports",
                             ["value"] = new JsonObject { ["kind"] = "anchor", ["head"] = new JsonArray(1, 2), ["end"] = new JsonArray(3, 4) } },
            new JsonObject { ["op"] = "rename", ["path"] = "project.rate", ["to"] = "rate_mm" },
            new JsonObject { ["op"] = "set", ["path"] = "swc.walls", ["value"] = new JsonArray(new JsonObject { ["name"] = "W1" }) });
        // Rename keeps the value and the line's place, and everything before the new blocks is the
        // original text.
        Assert.StartsWith(Project.Replace("rate = 1.5", "rate_mm = 1.5"), text);
        // The appended support follows the last supports block, and the new walls array of tables
        // comes after it as its own block at the end.
        Assert.EndsWith("\n[[swc.slopes.model.supports]]\nkind = \"anchor\"\nhead = [1, 2]\nend = [3, 4]\n\n[[swc.walls]]\nname = \"W1\"\n", text);

        // A new key of a table goes after that table's last key; a new table after the text of its parent.
        var added = Edit(Project, new JsonObject { ["op"] = "set", ["path"] = "swc.slopes.0.model.search.min_depth_m", ["value"] = 0.5 },
            new JsonObject { ["op"] = "set", ["path"] = "project.engineer", ["value"] = "Lin" });
        // The new key lands right after rate, before the blank line and the placeholder comment of
        // the next table.
        Assert.Contains("rate = 1.5\nengineer = \"Lin\"\n\n# @placeholder", added);
        // The new nested search table is checked by parsing, not by its position in the text.
        var root = JsonNode.Parse(Native.TomlToJson(added, out _)!)!;
        Assert.Equal(0.5, (double)root["swc"]!["slopes"]![0]!["model"]!["search"]!["min_depth_m"]!);
    }

    [Fact]
    public void OpenProject_ReadsTomlOneZero()
    {
        // A mixed integer and float array and a local date are valid TOML 1.0, and success leaves
        // an empty error string.
        var json = Native.TomlToJson("mixed = [1, 2.5]\nday = 2024-05-01\n", out var error);
        Assert.Equal("", error);
        Assert.Equal(2.5, (double)JsonNode.Parse(json!)!["mixed"]![1]!);
        Assert.Null(Native.TomlToJson("[a]\nx = 1\n[a]\ny = 2\n", out error));
        Assert.Contains("line 3", error);
    }

    [Fact]
    public void Signoff_TextKeepsTheEditorsComments()
    {
        // A confirm op for one path, with basis and signer.
        using var doc = JsonDocument.Parse(Native.SignoffJson(Project,
            "{\"op\":\"confirm\",\"paths\":[\"swc.recurrence_yr\"],\"basis\":\"BH-1\",\"by\":\"me\"}"));
        var text = doc.RootElement.GetProperty("text").GetString()!;
        // The signoff block is appended after the unchanged original, comments included.
        Assert.StartsWith(Project, text);
        Assert.Contains("[[signoff.params]]", text);
    }

    [Fact]
    public void ParamSchema_PointsChoicesAndMissingArrays()
    {
        var env = EngineService.GetParamSchema(Project);
        Assert.True(env.Ok);
        // Leaves are keyed by dotted path, and ToDictionary throws if a path repeats.
        var leaves = env.Leaves.ToDictionary(l => l.Path);
        // Each coordinate of a point is its own number leaf, and the point array itself is not a
        // leaf.
        Assert.Equal("number", leaves["swc.slopes.0.model.supports.0.head.1"].Kind);
        Assert.Equal(2.5, leaves["swc.slopes.0.model.supports.0.head.1"].Value.GetDouble());
        Assert.False(leaves.ContainsKey("swc.slopes.0.model.supports.0.head"));
        var kind = leaves["swc.slopes.0.model.supports.0.kind"];
        Assert.Equal("choice", kind.Kind);
        Assert.Contains(kind.Choices, c => c.Value == "anchor");
        // A list of points has kind table.
        Assert.Equal("table", leaves["swc.slopes.0.model.ground"].Kind);
        var walls = leaves["swc.walls"];
        Assert.Equal("list", walls.Kind);
        // swc.walls is offered from the schema as a list though the file has none, and InFile
        // tells the two cases apart.
        Assert.False(walls.InFile);
        Assert.True(leaves["swc.slopes"].InFile);
    }

    [Fact]
    public void NewElement_FieldKindsFromTheArrayOrItsFirstElement()
    {
        // Joins key:kind for each field of a new element of the array; the fields are read inside
        // the using, before the document returned with them is disposed.
        string Kinds(string arrayPath)
        {
            var (env, doc) = EngineService.GetNewElementDoc(Project, arrayPath);
            using (doc)
            {
                Assert.True(env.Ok);
                return string.Join(",", env.Fields.Select(f => f.Key + ":" + f.Kind));
            }
        }
        Assert.Equal("kind:choice,head:point,end:point", Kinds("swc.slopes.0.model.supports"));
        // Sub-table fields are keyed by dotted path, as model.ground.
        Assert.Equal("name:text,model.ground:points", Kinds("swc.slopes"));
        Assert.Contains("section.type:choice", Kinds("swc.walls"));
        // An Ok answer with no fields joins to the empty string.
        Assert.Equal("", Kinds("flood2d.network.nodes"));
    }

    [Fact]
    public void NewElement_CountsAreIntegerByTheSchemaNotByTheFirstElement()
    {
        // The tiers' values and spacing_m are all written as integers in the file, yet only the
        // schema's count fields are marked Integer.
        const string toml = "[[swc.gabion_walls]]\nname = \"G1\"\n\n[[swc.gabion_walls.tiers]]\nwidth_m = 2\nheight_m = 1\n\n"
            + "[[geotech.pile_groups]]\nname = \"PG\"\nrows = 2\ncols = 3\nspacing_m = 2\n";
        var (groups, gdoc) = EngineService.GetNewElementDoc(toml, "geotech.pile_groups");
        using (gdoc)
            Assert.Equal("rows,cols", string.Join(",", groups.Fields.Where(f => f.Integer).Select(f => f.Key)));
        // A second tier typed 1.5 m wide, as the dialog makes it (an integer field rounded) and adds it.
        var (tiers, tdoc) = EngineService.GetNewElementDoc(toml, "swc.gabion_walls.0.tiers");
        var el = new JsonObject();
        using (tdoc)
            foreach (var f in tiers.Fields) el[f.Key] = f.Integer ? JsonValue.Create((long)Math.Round(1.5)) : JsonValue.Create(1.5);
        // The slash form adds at index 1, after the existing tier.
        var text = Edit(toml, new JsonObject { ["op"] = "add", ["path"] = "swc.gabion_walls.0.tiers/1", ["value"] = el });
        var tier = JsonNode.Parse(Native.TomlToJson(text, out _)!)!["swc"]!["gabion_walls"]![0]!["tiers"]![1]!;
        Assert.Equal((1.5, 1.5), ((double)tier["width_m"]!, (double)tier["height_m"]!));
    }

    [Fact]
    public void NewElement_FirstOfAnArrayTheFileLacksIsOfferedAddedAndRun()
    {
        const string toml = "[project]\nname = \"First\"\n\n[swc]\n";
        // culverts is absent from the text, yet the schema offers it as a list.
        var list = EngineService.GetParamSchema(toml).Leaves.Single(l => l.Path == "swc.culverts");
        Assert.Equal("list", list.Kind);
        Assert.False(list.InFile);
        // The dialog's element: a value per field in its kind, under the field's key (a sub-table's dotted).
        var (env, doc) = EngineService.GetNewElementDoc(toml, "swc.culverts");
        var el = new JsonObject();
        using (doc)
            foreach (var f in env.Fields) el[f.Key] = f.Kind == "number" ? JsonValue.Create(0.6) : JsonValue.Create("C1");
        Assert.True(el.ContainsKey("barrel.rise_m"));
        // The dialog's check adds it at index 0 of the array that is not there yet.
        var text = Edit(toml, new JsonObject { ["op"] = "add", ["path"] = "swc.culverts/0", ["value"] = el });
        Assert.StartsWith(toml, text);

        // The run control and the prepared run are both disposed; TakeJson gives the result JSON.
        using var ctl = new Native.RunControl();
        using var run = Native.PrepareRunCtl(text, ".", null, ctl);
        using var res = JsonDocument.Parse(run.TakeJson());
        var culvert = res.RootElement.GetProperty("results").GetProperty("swc").GetProperty("culverts")[0];
        Assert.Equal("C1", culvert.GetProperty("name").GetString());
        // The inlet's crown: its invert plus the barrel's rise, read from the barrel sub-table.
        Assert.Equal(1.2, culvert.GetProperty("profile").GetProperty("inlet_crown_elev").GetDouble(), 6);
    }
}
