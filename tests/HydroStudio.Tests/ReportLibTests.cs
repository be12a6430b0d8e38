/*
 * Tests report-layout parsing and date formatting, the custom engineering-library operations and
 * the data-source key store. Lib writes library CSV files into a per-instance temporary folder. Op
 * sends one operation with project TOML to Native.CustomLibJson and parses the reply. The library
 * test chains its steps: check and targets read the file, pick returns new TOML text, and status,
 * deviation, diff and unpick all work on that returned text.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using HydroStudio.Services;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>The report's layout and date (ReportLayout), the custom engineering library's ops as the
/// dialog sends and reads them (Native.CustomLibJson), and the data-source key (Native.DataKeySet).</summary>
public class ReportLibTests : IDisposable
{
    /// <summary>
    /// The soil table mixes a real and an integer value. The [report] table sets font, date, paper,
    /// seal box and first page number.
    /// </summary>
    private const string Project = "[project]\nname = \"Demo\"\n\n[soil]\nfriction_deg = 28.0\ncount = 2\n\n"
        + "[report]\nfont = \"kaiu_times\"\ndate = \"2024-03-05\"\npaper = \"A3\"\nseal_box_cm = [7.0, 4.5]\npage_start = 3\n";

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "hy_lib_" + Guid.NewGuid().ToString("N"));

    public ReportLibTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The file starts with "# key: value" header lines, then the column row. S-02 leaves friction
    /// empty, and version and friction are parameters so two files can be compared.
    /// </summary>
    private string Lib(string name, string version, string friction)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, $"# name: 北區地層庫\n# version: {version}\n# kind: stratum\n"
            + "code,title,basis,unit_weight_kn_m3,cohesion_kpa,friction_deg\n"
            + $"S-01,砂岩風化層,鑽探報告 BH-3,20.5,12,{friction}\nS-02,黏土層,試驗 T-7,18,25,\n");
        return path;
    }

    private static JsonNode Op(string toml, JsonObject op)
        => JsonNode.Parse(Native.CustomLibJson(Path.Combine(Path.GetTempPath(), "p.toml"), toml, op.ToJsonString()))!;

    [Fact]
    public void ReportLayout_ReadsTheReportTableWithDefaultsWhereSilent()
    {
        // An empty error string means the parse succeeded. A3 is 297 × 420 mm, and the date prints
        // with the ROC year, which is the Gregorian year minus 1911.
        var layout = ReportLayout.FromProject(Project, out var error);
        Assert.Equal("", error);
        Assert.True(layout.IsOfficialFont);
        Assert.Equal(("A3", 297d, 420d), (layout.PaperName, layout.PaperWidthMm, layout.PaperHeightMm));
        Assert.Equal((7d, 4.5d), (layout.SealWidthCm, layout.SealHeightCm));
        Assert.Equal("中華民國113年3月5日", layout.DateText);
        Assert.Equal(3, layout.PageStart);
        Assert.True(layout.HasReport);

        var plain = ReportLayout.FromProject("[project]\nname = \"x\"\n", out error);
        Assert.Equal("", error);
        // A project with no [report] table must compare equal to ReportLayout.Default.
        Assert.True(plain == ReportLayout.Default);
    }

    [Fact]
    public void ReportDate_FollowsTheStyleAndLocale()
    {
        // The arguments are ISO date, style, locale and unit system. "auto" with ja_jp picks the
        // Japanese era, and the next two asserts check the days on either side of the era change.
        Assert.Equal("中華民國108年5月1日", ReportLayout.FormatDateText("2019-05-01", "roc", "", ""));
        Assert.Equal("2019年5月1日", ReportLayout.FormatDateText("2019-05-01", "gregorian", "zh_tw", ""));
        Assert.Equal("令和元年5月1日", ReportLayout.FormatDateText("2019-05-01", "auto", "ja_jp", ""));
        Assert.Equal("平成31年4月30日", ReportLayout.FormatDateText("2019-04-30", "auto", "ja_jp", ""));
        Assert.Equal("May 1, 2019", ReportLayout.FormatDateText("2019-05-01", "auto", "en_us", "us_customary"));
        // A date the core cannot read leaves the caller its ISO text.
        Assert.Null(ReportLayout.FormatDateText("2019-02-30", "roc", "", ""));
        // A custom date text (not a date) is printed as it stands.
        Assert.Equal("另行通知", ReportLayout.FromProject("[report]\ndate = \"另行通知\"\n", out _).DateText);
    }

    [Fact]
    public void CustomLib_CheckPickStatusAndUnpick()
    {
        var lib = Lib("north.hylib.csv", "2024.1", "32");
        var check = Op(Project, new JsonObject { ["op"] = "check", ["lib_path"] = lib })["library"]!;
        // Check reads the header lines for name and version, counts the two records, reports the
        // encoding and maps the kind to its label.
        Assert.Equal(("北區地層庫", "2024.1", 2, "UTF-8"), ((string?)check["name"], (string?)check["version"], (int)check["count"]!, (string?)check["encoding"]));
        Assert.Equal("區域地層設計參數", (string?)check["kind_label"]);
        Assert.Equal("S-02", (string?)check["records"]![1]!["code"]);

        // Targets are the project's numeric parameters that a column matches, not its [report] table.
        var targets = Op(Project, new JsonObject { ["op"] = "targets", ["lib_path"] = lib, ["code"] = "S-01" })["targets"]!.AsArray();
        // Only soil.friction_deg matches a column. The integer count and the [report] values are
        // not offered.
        Assert.Equal(new[] { "soil.friction_deg" }, targets.Select(t => (string?)t!["path"]));

        // Pick writes S-01's friction of 32 into the project and returns new text plus statuses,
        // each naming a code and target with a list of flags.
        var pick = Op(Project, new JsonObject { ["op"] = "pick", ["lib_path"] = lib, ["code"] = "S-01", ["target"] = "soil.friction_deg", ["by"] = "Lin", ["today"] = "2024-03-05" });
        var text = (string)pick["text"]!;
        var doc = JsonNode.Parse(Native.TomlToJson(text, out _)!)!;
        Assert.Equal(32.0, (double)doc["soil"]!["friction_deg"]!);
        var status = pick["statuses"]![0]!;
        Assert.Equal(("S-01", "soil.friction_deg", 0), ((string?)status["code"], (string?)status["target"], status["flags"]!.AsArray().Count));

        // A newer library with another value flags the pick for the update bar; a value changed in
        // the project without a reason is flagged too, and a recorded deviation clears that.
        var newer = Lib("north2.hylib.csv", "2025.1", "34");
        // Against the newer library, which has 34, the pick is flagged "newer".
        var flags = Op(text, new JsonObject { ["op"] = "status", ["lib_path"] = newer })["statuses"]![0]!["flags"]!.AsArray();
        Assert.Equal(new[] { "newer" }, flags.Select(f => (string?)f));
        // Setting the value to 30 without a reason makes status flag "changed". A deviation with a
        // reason clears the flag and stores the reason in the text.
        var edited = EngineService.EditToml(text, "[{\"op\":\"set\",\"path\":\"soil.friction_deg\",\"value\":30.0}]", ".").Text!;
        Assert.Equal("changed", (string?)Op(edited, new JsonObject { ["op"] = "status" })["statuses"]![0]!["flags"]![0]);
        var dev = Op(edited, new JsonObject { ["op"] = "deviation", ["index"] = 0, ["reason"] = "現地試驗" });
        Assert.Empty(dev["statuses"]![0]!["flags"]!.AsArray());
        Assert.Contains("現地試驗", (string)dev["text"]!);

        var diff = (string)Op(text, new JsonObject { ["op"] = "diff", ["lib_path"] = newer, ["with_results"] = true })["markdown"]!;
        // The diff row shows the old value with its library version in parentheses beside the new
        // value.
        Assert.Contains("| S-01 | 砂岩風化層 | soil.friction_deg | 32（2024.1） | 34 |", diff);

        // Unpicking index 0 removes the only pick, and an index past the end gives ok false.
        var unpick = Op(text, new JsonObject { ["op"] = "unpick", ["index"] = 0 });
        Assert.Empty(unpick["statuses"]!.AsArray());
        Assert.False((bool)Op(text, new JsonObject { ["op"] = "unpick", ["index"] = 3 })["ok"]!);
    }

    [Fact]
    public void CustomLib_TargetsMatchColumnsThroughTheProgramsAliases()
    {
        var lib = Lib("north.hylib.csv", "2024.1", "32");
        // A ditch's runoff coefficient c is no soil parameter: the cohesion column is not offered for it.
        const string slope = "[project]\nname = \"Slope\"\n\n[soil]\nc = 5.0\nphi_deg = 30.0\ngamma = 18.0\ngamma_sat = 20.0\n\n"
            + "[[swc.ditches]]\nname = \"D1\"\n\n[swc.ditches.rational]\nc = 0.6\n";
        // Project names reach columns through aliases: c to cohesion_kpa, phi_deg to friction_deg
        // and gamma to unit_weight_kn_m3, in that order. The ditch's rational c is not offered.
        var targets = Op(slope, new JsonObject { ["op"] = "targets", ["lib_path"] = lib, ["code"] = "S-01" })["targets"]!.AsArray();
        Assert.Equal(new[] { "soil.c:cohesion_kpa", "soil.phi_deg:friction_deg", "soil.gamma:unit_weight_kn_m3" },
            targets.Select(t => (string?)t!["path"] + ":" + (string?)t["field"]));
        var pick = Op(slope, new JsonObject { ["op"] = "pick", ["lib_path"] = lib, ["code"] = "S-01", ["target"] = "soil.c" });
        // Picking into soil.c writes S-01's cohesion, 12.
        Assert.Equal(12.0, (double)JsonNode.Parse(Native.TomlToJson((string)pick["text"]!, out _)!)!["soil"]!["c"]!);
        // No column is a saturated unit weight: the pick is refused, not filled with another number.
        Assert.False((bool)Op(slope, new JsonObject { ["op"] = "pick", ["lib_path"] = lib, ["code"] = "S-01", ["target"] = "soil.gamma_sat" })["ok"]!);
    }

    [Fact]
    public void CustomLib_TemplatePassesItsOwnCheckAndBadFilesFail()
    {
        // The unit-price template is written with a UTF-8 byte-order mark and must pass its own
        // check with zero records.
        var csv = (string)Op(Project, new JsonObject { ["op"] = "template", ["kind"] = "unit_price" })["csv"]!;
        var path = Path.Combine(_dir, "blank.hylib.csv");
        File.WriteAllText(path, csv, new UTF8Encoding(true));
        Assert.Equal(0, (int)Op(Project, new JsonObject { ["op"] = "check", ["lib_path"] = path })["library"]!["count"]!);

        // The import check names each bad row; a missing file does not open.
        File.AppendAllText(path, "U1,,x,m3,abc,\n");
        var bad = Op(Project, new JsonObject { ["op"] = "check", ["lib_path"] = path });
        Assert.False((bool)bad["ok"]!);
        Assert.Contains("第 5 列", (string)bad["error"]!);
        Assert.False((bool)Op(Project, new JsonObject { ["op"] = "check", ["lib_path"] = Path.Combine(_dir, "none.csv") })["ok"]!);
        // Approve is refused here with the "unlicensed" error code.
        Assert.Equal("unlicensed", (string?)Op(Project, new JsonObject { ["op"] = "approve", ["lib_path"] = path, ["by"] = "Lin" })["error_code"]);
    }

    [Fact]
    public void DataKey_SavesPerUserAndRefusesUnknownSources()
    {
        // DataKeySet reports ok, lists the sources that hold a key and gives the path of the file
        // it saved.
        using (var set = JsonDocument.Parse(Native.DataKeySet("cwa", "CWA-TEST-KEY")))
        {
            Assert.True(set.RootElement.GetProperty("ok").GetBoolean());
            Assert.Contains("cwa", set.RootElement.GetProperty("sources").EnumerateArray().Select(s => s.GetString()));
            Assert.True(File.Exists(set.RootElement.GetProperty("path").GetString()));
        }
        // An empty key clears the source, so no source is left listed.
        using (var cleared = JsonDocument.Parse(Native.DataKeySet("cwa", "")))
            Assert.Empty(cleared.RootElement.GetProperty("sources").EnumerateArray());

        using var unknown = JsonDocument.Parse(Native.DataKeySet("nasa", "k"));
        Assert.False(unknown.RootElement.GetProperty("ok").GetBoolean());
        // The UI language is global, so it is saved and restored in finally. That keeps other
        // tests from seeing English after this one.
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "en";
            Assert.StartsWith("Unknown source, or a source that needs no key: “nasa”", CoreLicenseText.Localize(unknown.RootElement.GetProperty("error").GetString()!));
        }
        finally { UiI18n.CurrentLanguage = saved; }
    }
}
