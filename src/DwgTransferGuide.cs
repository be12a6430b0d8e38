using System.Diagnostics;
using System.IO;
using System.Text;

namespace HydroStudio;

/// <summary>
/// DWG／二進位 DXF 的辨識與離線轉檔：讀檔頭判版本，找本機 ODA File Converter，
/// 有則一鍵轉為純文字 DXF，無則回轉檔指引。
/// </summary>
internal static class DwgTransferGuide
{
    /// <summary>二進位 DXF 的檔頭標記。</summary>
    const string BinaryDxfSentinel = "AutoCAD Binary DXF";

    internal sealed record CadFileInfo(string Path, bool IsDwg, bool IsBinaryDxf, string VersionCode, string ReleaseName, string? OdaExePath)
    {
        /// <summary>給使用者看的轉檔說明。</summary>
        public string Guide => IsBinaryDxf ? BasemapText.BinaryDxfGuide(CommandLine(OdaExePath ?? "ODAFileConverter", Path))
            : !IsDwg ? ""
            : OdaExePath != null ? BasemapText.DwgOdaFound(VersionCode, ReleaseName, OdaExePath)
            : VersionCode.Length == 0 ? BasemapText.DwgSelected(CommandLine("ODAFileConverter", Path))
            : BasemapText.DwgGuide(VersionCode, ReleaseName, CommandLine("ODAFileConverter", Path));
    }

    /// <summary>讀檔頭：DWG 以「AC10xx」版本碼開頭，二進位 DXF 以固定標記開頭。</summary>
    public static CadFileInfo InspectFile(string path)
    {
        byte[] head = new byte[22];
        int n = 0;
        try
        {
            using var fs = File.OpenRead(path);
            n = fs.Read(head, 0, head.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        string text = Encoding.ASCII.GetString(head, 0, n);
        bool binDxf = text.StartsWith(BinaryDxfSentinel, StringComparison.Ordinal);
        bool dwg = !binDxf && (text.StartsWith("AC", StringComparison.Ordinal) && n >= 6
                               || path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase));
        string code = dwg && n >= 6 && text.StartsWith("AC", StringComparison.Ordinal) ? text[..6] : "";
        string release = binDxf ? BasemapText.ReleaseBinaryDxf : dwg ? ReleaseName(code) : BasemapText.ReleaseCadDrawing;
        return new CadFileInfo(path, dwg, binDxf, code, release, dwg || binDxf ? FindOdaConverter() : null);
    }

    /// <summary>DWG 版本碼 → AutoCAD 版本名。</summary>
    public static string ReleaseName(string code) => code switch
    {
        "AC1012" => "AutoCAD R13",
        "AC1014" => "AutoCAD R14",
        "AC1015" => "AutoCAD 2000",
        "AC1018" => "AutoCAD 2004",
        "AC1021" => "AutoCAD 2007",
        "AC1024" => "AutoCAD 2010",
        "AC1027" => "AutoCAD 2013",
        "AC1032" => "AutoCAD 2018",
        _ => BasemapText.ReleaseCompatibleDwg,
    };

    /// <summary>在 Program Files\ODA 下找 ODAFileConverter.exe；找不到回 null。</summary>
    public static string? FindOdaConverter()
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrEmpty(root)) continue;
            string oda = System.IO.Path.Combine(root, "ODA");
            if (!Directory.Exists(oda)) continue;
            try
            {
                var exe = Directory.EnumerateFiles(oda, "ODAFileConverter.exe", SearchOption.AllDirectories)
                    .OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (exe != null) return exe;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>ODA File Converter 命令列：輸入資料夾、輸出資料夾、ACAD2018 ASCII DXF、不遞迴、稽核。</summary>
    public static string CommandLine(string exe, string path)
    {
        string dir = System.IO.Path.GetDirectoryName(path) ?? ".";
        return $"\"{exe}\" \"{dir}\" \"{dir}\" ACAD2018 DXF 0 1 \"{System.IO.Path.GetFileName(path)}\"";
    }

    /// <summary>以本機 ODA File Converter 轉為純文字 DXF（暫存資料夾）；失敗時 error 為原因與指引。</summary>
    public static bool TryAutoConvertWithOda(string path, out string? converted, out string error)
    {
        converted = null;
        var info = InspectFile(path);
        if (info.OdaExePath is not { } exe)
        {
            error = info.Guide;
            return false;
        }
        string work = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hydro_oda", Guid.NewGuid().ToString("N"));
        string inDir = System.IO.Path.Combine(work, "in"), outDir = System.IO.Path.Combine(work, "out");
        string name = System.IO.Path.GetFileName(path);
        string cmd = $"\"{exe}\" \"{inDir}\" \"{outDir}\" ACAD2018 DXF 0 1 \"{name}\"";
        try
        {
            Directory.CreateDirectory(inDir);
            Directory.CreateDirectory(outDir);
            File.Copy(path, System.IO.Path.Combine(inDir, name), true);
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in new[] { inDir, outDir, "ACAD2018", "DXF", "0", "1", name }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null || !p.WaitForExit(120_000) || p.ExitCode != 0)
            {
                error = BasemapText.OdaFailed(p is { HasExited: true } ? p.ExitCode : null, cmd);
                return false;
            }
            string dxf = System.IO.Path.Combine(outDir, System.IO.Path.ChangeExtension(name, ".dxf"));
            if (!File.Exists(dxf))
            {
                error = BasemapText.OdaNoOutput;
                return false;
            }
            converted = dxf;
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            error = BasemapText.OdaException(ex.Message, info.Guide);
            return false;
        }
    }
}
