using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// Privacy side of diagnostics. Crash reports are scrubbed of every local path when they are
/// caught, kept as one local draft, and sent only once after the user approves; the anonymous
/// technical summary is off by default, opt-in, at most once every seven days and under 2,000
/// bytes. Both pass the <see cref="NetGuard"/> gate, so sealed mode sends nothing. The second-layer
/// device identity (alias, OS family, VM kind, lease generation) holds no system or account names.
/// </summary>
public sealed class PrivacyTelemetryManager
{
    public const string MaskedPathText = "〈已遮蔽本機路徑〉";
    public const int MaxPayloadBytes = 2000;
    public static readonly TimeSpan DiagnosticInterval = TimeSpan.FromDays(7);
    private const int ListedModules = 6;

    public static PrivacyTelemetryManager Shared { get; } = new(UserDataPaths.Local("privacy"));

    private readonly string _dir;
    private readonly object _lock = new();
    private readonly JsonObject _state;

    internal PrivacyTelemetryManager(string storageDirectory)
    {
        _dir = storageDirectory;
        _state = Load();
    }

    private string StatePath => Path.Combine(_dir, "privacy_state.json");
    private string CrashDraftPath => Path.Combine(_dir, "pending_crash_report.txt");

    // ---------------- settings ----------------
    public bool OptIn
    {
        get { lock (_lock) return _state["opt_in"]?.GetValue<bool>() ?? false; }
        set { lock (_lock) { _state["opt_in"] = value; Save(); } }
    }

    public string CustomDeviceAlias
    {
        get { lock (_lock) return _state["device_alias"]?.GetValue<string>() ?? ""; }
        set { lock (_lock) { _state["device_alias"] = (value ?? "").Trim(); Save(); } }
    }

    public string GetEffectiveDeviceAlias(string machineCode) => ResolveNeutralDeviceAlias(CustomDeviceAlias, machineCode);

    /// <summary>The user's alias when one is given; otherwise a neutral name from the last two characters of the machine code.</summary>
    public static string ResolveNeutralDeviceAlias(string? alias, string? machineCode)
    {
        if (!string.IsNullOrWhiteSpace(alias)) return alias.Trim();
        var tail = new string((machineCode ?? "").ToUpperInvariant().Where(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z').ToArray());
        tail = tail.Length >= 2 ? tail[^2..] : tail.PadLeft(2, '0');
        return "工作站尾碼-" + tail;
    }

    /// <summary>Raises and stores the lease generation; every cloud call reports a higher number than the last.</summary>
    public long IncrementMonotonicLeaseGeneration()
    {
        lock (_lock)
        {
            var next = (_state["lease_gen"]?.GetValue<long>() ?? 0) + 1;
            _state["lease_gen"] = next;
            Save();
            return next;
        }
    }

    // ---------------- coarse environment ----------------
    public static string DetectCoarseOsFamilyArch()
    {
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => PrivacyText.ArchX64,
            Architecture.Arm64 => PrivacyText.ArchArm64,
            Architecture.X86 => PrivacyText.ArchX86,
            _ => PrivacyText.ArchOther,
        };
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return PrivacyText.OsWindows11(arch);
        if (OperatingSystem.IsWindowsVersionAtLeast(10)) return PrivacyText.OsWindows10(arch);
        return PrivacyText.OsDesktop(arch);
    }

    private static readonly string[] VmMarkers = { "vmware", "virtualbox", "virtual machine", "kvm", "qemu", "xen", "parallels", "hyper-v", "bochs" };

    /// <summary>Kind, display text and a stable code for the core. Reads only the hardware vendor strings.</summary>
    public static (VmEnvironmentKind Kind, string Display, string Code) DetectVmEnvironment()
    {
        var vendor = "";
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                vendor = $"{bios?.GetValue("SystemManufacturer")} {bios?.GetValue("SystemProductName")}";
            }
            else if (File.Exists("/sys/class/dmi/id/sys_vendor"))
                vendor = File.ReadAllText("/sys/class/dmi/id/sys_vendor") + " " + File.ReadAllText("/sys/class/dmi/id/product_name");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        var container = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
        var vm = container || VmMarkers.Any(m => vendor.Contains(m, StringComparison.OrdinalIgnoreCase));
        return vm
            ? (VmEnvironmentKind.VirtualizedOrContainer, PrivacyText.VmVirtualized, "virtualized")
            : (VmEnvironmentKind.PhysicalWorkstation, PrivacyText.VmPhysical, "physical");
    }

    /// <summary>Explains how the licence treats this kind of machine; team and enterprise plans allow virtual desktops.</summary>
    public static string GetVmPolicyFriendlyNote(VmEnvironmentKind kind, string tier)
    {
        if (kind == VmEnvironmentKind.PhysicalWorkstation)
            return UiI18n.Pick("實體工作站：授權綁定本機硬體指紋", "Physical workstation: the license is bound to this computer's hardware fingerprint", "物理ワークステーション：ライセンスはこの PC のハードウェア指紋に紐付きます");
        var t = (tier ?? "").Trim().ToLowerInvariant();
        return t is "firm" or "enterprise"
            ? UiI18n.Pick("虛擬化環境：本方案可於虛擬桌面以浮動席次使用", "Virtualized environment: this plan may be used on virtual desktops with floating seats", "仮想化環境：このプランは仮想デスクトップでフローティング席として利用できます")
            : UiI18n.Pick("虛擬化環境：快照回滾或複製之分身續租將被攔截", "Virtualized environment: renewals from snapshot rollbacks or clones are blocked", "仮想化環境：スナップショットのロールバックや複製環境からの更新は遮断されます");
    }

    // ---------------- anonymous technical summary ----------------
    public void UpdateSandboxGraphicsMetrics(SandboxGraphicsTierKind tier, double averageFps)
    {
        lock (_lock) { _state["gfx_tier"] = tier.ToString(); _state["gfx_fps"] = averageFps; Save(); }
    }

    public void RecordGraphicsContextLostRecovery()
    {
        lock (_lock) { _state["ctx_lost"] = (_state["ctx_lost"]?.GetValue<int>() ?? 0) + 1; Save(); }
    }

    /// <summary>Counts a module run: a success adds one, a failure keeps its error code. No input values are stored.</summary>
    public void RecordModuleExecution(string module, bool success, int errorCode)
    {
        lock (_lock)
        {
            var mods = _state["modules"] as JsonObject ?? new JsonObject();
            _state["modules"] = mods;
            var m = mods[module] as JsonObject ?? new JsonObject { ["ok"] = 0, ["err"] = 0 };
            mods[module] = m;
            if (success) m["ok"] = m["ok"]!.GetValue<int>() + 1;
            else m["err"] = errorCode;
            Save();
        }
    }

    /// <summary>The whole plain text that the summary would send, as the licence dialog shows it.</summary>
    public string BuildWhiteboxPlainSummary()
    {
        lock (_lock)
        {
            var version = typeof(PrivacyTelemetryManager).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var region = CultureInfo.CurrentCulture.Name;
            var market = UiI18n.IsZh ? PrivacyText.MarketTw : UiI18n.IsJa ? PrivacyText.MarketJp
                : region.EndsWith("-GB", StringComparison.OrdinalIgnoreCase) ? PrivacyText.MarketUk : PrivacyText.MarketUs;
            var tier = Enum.TryParse<SandboxGraphicsTierKind>(_state["gfx_tier"]?.GetValue<string>(), out var k)
                ? k switch
                {
                    SandboxGraphicsTierKind.UltraSandbox => PrivacyText.TierUltra,
                    SandboxGraphicsTierKind.StandardIntegrated => PrivacyText.TierStandardIntegrated,
                    SandboxGraphicsTierKind.MobilePowerSave => PrivacyText.TierMobilePowerSave,
                    _ => PrivacyText.TierNativeFallback,
                }
                : PrivacyText.FpsNotSampled;
            var fps = _state["gfx_fps"]?.GetValue<double>() ?? 0;
            var band = fps <= 0 ? PrivacyText.FpsNotSampled : fps >= 50 ? "≥ 50 FPS" : fps >= 30 ? "30–49 FPS" : "< 30 FPS";
            var sb = new StringBuilder();
            sb.AppendLine(PrivacyText.WhiteboxLine1(version, market));
            sb.AppendLine(PrivacyText.WhiteboxLine2(tier, band));
            sb.AppendLine(PrivacyText.WhiteboxLine3(_state["ctx_lost"]?.GetValue<int>() ?? 0));
            sb.AppendLine(PrivacyText.WhiteboxLine4);
            var mods = (_state["modules"] as JsonObject ?? new JsonObject())
                .Select(p => (Key: p.Key, Ok: p.Value?["ok"]?.GetValue<int>() ?? 0, Err: p.Value?["err"]?.GetValue<int>() ?? 0))
                .OrderByDescending(m => m.Ok).ThenBy(m => m.Key, StringComparer.Ordinal).ToList();
            if (mods.Count == 0) sb.Append(PrivacyText.WhiteboxNoModules);
            foreach (var m in mods.Take(ListedModules))
                sb.AppendLine(PrivacyText.WhiteboxModuleRow(PrivacyText.ModuleTitle(m.Key), m.Ok, m.Err));
            var rest = mods.Skip(ListedModules).ToList();
            if (rest.Count > 0)
                sb.AppendLine(PrivacyText.WhiteboxRestRow(rest.Count, rest.Sum(m => m.Ok), rest.Max(m => m.Err)));
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Sends the summary at start-up when the user opted in and seven days have passed; never retries in the background.</summary>
    public async Task<(bool Sent, string Message)> TrySendStartupDiagnosticIfDueAsync(
        string serverBaseUrl, HttpMessageHandler? customHandler = null, DateTimeOffset? now = null)
    {
        if (!OptIn) return (false, PrivacyText.DiagOptOut);
        if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.AnonymousDiagnosticTelemetry, out var blocked)) return (false, blocked);
        var at = now ?? DateTimeOffset.UtcNow;
        lock (_lock)
        {
            if (DateTimeOffset.TryParse(_state["diag_sent_at"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var last)
                && at - last < DiagnosticInterval)
                return (false, PrivacyText.DiagThrottled);
        }
        var payload = BuildWhiteboxPlainSummary();
        if (Encoding.UTF8.GetByteCount(payload) >= MaxPayloadBytes) return (false, PrivacyText.DiagTooLarge);
        try
        {
            using var client = customHandler is null
                ? NetGuard.CreateClient(TimeSpan.FromSeconds(10), OutboundChannelKind.AnonymousDiagnosticTelemetry)
                : NetGuard.CreateClient(TimeSpan.FromSeconds(10), customHandler, OutboundChannelKind.AnonymousDiagnosticTelemetry);
            using var resp = await client.PostAsync((serverBaseUrl ?? "").TrimEnd('/') + "/api/v1/telemetry/diagnostics",
                new StringContent(payload, Encoding.UTF8, "text/plain")).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return (false, PrivacyText.DiagStatus((int)resp.StatusCode));
            lock (_lock) { _state["diag_sent_at"] = at.ToString("o", CultureInfo.InvariantCulture); Save(); }
            return (true, PrivacyText.DiagSent);
        }
        catch (Exception ex)
        {
            return (false, PrivacyText.DiagSkipped(OsErrorText.Describe(ex)));
        }
    }

    // ---------------- crash reports ----------------
    private static readonly Regex PathPattern = new(
        @"(?:(?<!\w)[A-Za-z]:[\\/]|\\\\[^\\/\s]+\\)(?:[^\\/\r\n:*?""<>|]+[\\/])*[^\\/\r\n:*?""<>|\s]*" +
        @"|(?<![\w.:/~])~?/(?:[^/\s:]+/)+[^/\s:]*",
        RegexOptions.CultureInvariant);

    /// <summary>Replaces every drive, UNC and Unix path with <see cref="MaskedPathText"/>.</summary>
    public static string ScrubCrashStackPaths(string text)
        => string.IsNullOrEmpty(text) ? "" : PathPattern.Replace(text, MaskedPathText);

    /// <summary>Hooks every unhandled-exception route so a crash leaves only a scrubbed local draft.</summary>
    public static void RegisterGlobalCrashScrubHooks(Application app)
    {
        app.DispatcherUnhandledException += (_, e) => Shared.RecordCrashDraft(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) Shared.RecordCrashDraft(ex); };
        TaskScheduler.UnobservedTaskException += (_, e) => Shared.RecordCrashDraft(e.Exception);
    }

    /// <summary>Writes the scrubbed error-code summary of <paramref name="ex"/> as the pending draft, cut to under 2,000 bytes.</summary>
    internal void RecordCrashDraft(Exception ex, DateTimeOffset? at = null)
    {
        try
        {
            var code = "0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
            var version = typeof(PrivacyTelemetryManager).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var text = ScrubCrashStackPaths(PrivacyText.CrashHeader(at ?? DateTimeOffset.Now) + "\n"
                + PrivacyText.CrashVersionLine(version, code) + "\n"
                + PrivacyText.CrashRaw(code, ex.GetType().FullName ?? "", ex.Message, ex.StackTrace ?? ""));
            var tail = PrivacyText.CrashTruncated;
            if (Encoding.UTF8.GetByteCount(text) >= MaxPayloadBytes)
            {
                var budget = MaxPayloadBytes - Encoding.UTF8.GetByteCount(tail) - 1;
                while (Encoding.UTF8.GetByteCount(text) > budget) text = text[..(text.Length * 9 / 10)];
                text += tail;
            }
            Directory.CreateDirectory(_dir);
            File.WriteAllText(CrashDraftPath, text, new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public bool HasPendingCrashDraft() => !string.IsNullOrWhiteSpace(ReadPendingCrashDraft());

    public string ReadPendingCrashDraft()
    {
        try { return File.Exists(CrashDraftPath) ? File.ReadAllText(CrashDraftPath) : ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Deletes the local draft; true when there was one.</summary>
    public bool DiscardPendingCrashDraft()
    {
        try
        {
            if (!File.Exists(CrashDraftPath)) return false;
            File.Delete(CrashDraftPath);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Sends the approved draft once and deletes it whatever the outcome. In sealed mode nothing is
    /// sent: the draft is deleted instead and DeclinedDeleted is true.
    /// </summary>
    public async Task<(bool Ok, bool DeclinedDeleted, string Message)> SendApprovedCrashDraftOnceAsync(
        string serverBaseUrl, HttpMessageHandler? customHandler = null)
    {
        var draft = ScrubCrashStackPaths(ReadPendingCrashDraft());
        if (string.IsNullOrWhiteSpace(draft)) return (false, false, PrivacyText.NoPendingCrash);
        if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.AnonymousDiagnosticTelemetry, out var blocked))
        {
            DiscardPendingCrashDraft();
            return (false, true, blocked);
        }
        try
        {
            using var client = customHandler is null
                ? NetGuard.CreateClient(TimeSpan.FromSeconds(10), OutboundChannelKind.AnonymousDiagnosticTelemetry)
                : NetGuard.CreateClient(TimeSpan.FromSeconds(10), customHandler, OutboundChannelKind.AnonymousDiagnosticTelemetry);
            using var resp = await client.PostAsync((serverBaseUrl ?? "").TrimEnd('/') + "/api/v1/telemetry/crash",
                new StringContent(draft, Encoding.UTF8, "text/plain")).ConfigureAwait(false);
            return resp.IsSuccessStatusCode
                ? (true, false, PrivacyText.CrashSent)
                : (false, false, PrivacyText.CrashServerStatus((int)resp.StatusCode));
        }
        catch (Exception ex)
        {
            return (false, false, PrivacyText.CrashSendFailed(OsErrorText.Describe(ex)));
        }
        finally
        {
            DiscardPendingCrashDraft();
        }
    }

    // ---------------- storage ----------------
    private JsonObject Load()
    {
        try { return File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath)) as JsonObject ?? new() : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new(); }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(StatePath, _state.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
