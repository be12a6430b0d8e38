/*
 * Wraps the hy_ffi native library in static C# methods. Each public method turns its strings into
 * NUL-terminated UTF-8 byte arrays with U8, calls the matching export and hands the returned
 * pointer to Take, which copies the text and frees the native buffer. VerifyCoreIntegrity checks
 * the DLL file, its version string, the license status JSON and the core's host integrity verdict,
 * then asks the core to unlock the UI session; any failure ends the process. PreparedRun and
 * RunControl each own a native handle that they release at most once, through Dispose or the
 * finalizer. Most results stay raw JSON for callers; only the licensing and entitlement helpers
 * parse them here.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace HydroStudio;

/// <summary>
/// hy_ffi C ABI wrapper: most entries return owned UTF-8 JSON which we free.
/// </summary>
internal static class Native
{
    /// <summary>
    /// DllImport resolves this name through the platform's native library search;
    /// VerifyCoreIntegrity looks for a file of the same name in the application base directory and
    /// the current directory.
    /// </summary>
    private const string Dll = "hy_ffi.dll";

    /// <summary>
    /// Version reads this pointer directly and never passes it to hy_free, unlike the pointers that
    /// go through Take.
    /// </summary>
    [DllImport(Dll)] private static extern IntPtr hy_version();
    /// <summary>
    /// Frees a string the core returned; only Take calls it here, once per pointer.
    /// </summary>
    [DllImport(Dll)] private static extern void hy_free(IntPtr p);
    /// <summary>
    /// byte[] arguments are passed as pointers to the array data, so each must already end with the
    /// NUL that U8 appends; overrides may be a null pointer.
    /// </summary>
    [DllImport(Dll)]
    private static extern IntPtr hy_run_json(
        byte[] toml, byte[] baseDir, byte[]? overrides, byte[] writeDir);

    [DllImport(Dll)]
    private static extern IntPtr hy_scene_node_labels_json(byte[] names, byte[] toml);

    /// Run the engines once into an opaque id; the JSON comes back like hy_run_json.
    [DllImport(Dll)]
    private static extern IntPtr hy_prepare_run_json(
        byte[] toml, byte[] baseDir, byte[]? overrides, out ulong id);
    /// <summary>
    /// The id must still be live, that is, not yet passed to hy_release_prepared.
    /// </summary>
    [DllImport(Dll)]
    private static extern IntPtr hy_export_prepared_json(ulong id, byte[] directory);
    /// <summary>
    /// Called by PreparedRun.Dispose, and by the prepare wrappers when wrapping the result throws.
    /// </summary>
    [DllImport(Dll)] private static extern void hy_release_prepared(ulong id);

    /// TOML→JSON; invalid input returns null and sets the last error.
    [DllImport(Dll)]
    private static extern IntPtr hy_toml_to_json(byte[] toml);

    /// Last FFI error on this thread.
    [DllImport(Dll)]
    private static extern IntPtr hy_last_error();

    [DllImport(Dll)]
    private static extern IntPtr hy_param_schema(byte[] toml, byte[]? extraJson);

    [DllImport(Dll)]
    private static extern IntPtr hy_toml_edit(byte[] toml, byte[] opsJson, byte[]? baseDir);

    [DllImport(Dll)]
    private static extern IntPtr hy_check_project(byte[] toml, byte[] baseDir, byte[]? scope);

    [DllImport(Dll)]
    private static extern IntPtr hy_signoff_json(byte[] toml, byte[] opJson);

    [DllImport(Dll)]
    private static extern IntPtr hy_customlib_json(byte[] projectPath, byte[] toml, byte[] opJson);

    [DllImport(Dll)]
    private static extern IntPtr hy_snapshot_json(byte[] projectPath, byte[] opJson);

    /// <summary>
    /// SealedMode treats any nonzero return as true.
    /// </summary>
    [DllImport(Dll)]
    private static extern int hy_sealed_mode();

    [DllImport(Dll)]
    private static extern IntPtr hy_photo_table_json(byte[] pathsJson);

    [DllImport(Dll)]
    private static extern IntPtr hy_verify_benchmarks_json(byte[] outDir, int includeSlow);

    [DllImport(Dll)]
    private static extern IntPtr hy_new_element(byte[] toml, byte[] arrayPath);

    // ---- long phases: cooperative cancel+progress token -------------
    [DllImport(Dll)] private static extern ulong hy_ctl_new();
    /// <summary>
    /// RunControl never passes 0 to these calls, because it uses 0 to mark a token it has already
    /// freed.
    /// </summary>
    [DllImport(Dll)] private static extern void hy_ctl_cancel(ulong token);
    [DllImport(Dll)] private static extern IntPtr hy_ctl_progress(ulong token);
    [DllImport(Dll)] private static extern void hy_ctl_free(ulong token);
    [DllImport(Dll)]
    private static extern IntPtr hy_prepare_run_json_ctl(
        byte[] toml, byte[] baseDir, byte[]? overrides, ulong ctl, out ulong id);
    [DllImport(Dll)]
    private static extern IntPtr hy_refdata_json(byte[] kind, byte[] arg);
    [DllImport(Dll)]
    private static extern IntPtr hy_seismic_places_json();
    [DllImport(Dll)]
    private static extern IntPtr hy_seismic_json(byte[] county, byte[] township, byte[] li,
        double vs30, byte[]? faultsJson);
    [DllImport(Dll)]
    private static extern IntPtr hy_shp_json(byte[] path);
    // ShpJson() always passes the configured projection to hy_shp_json_crs.
    [DllImport(Dll)]
    private static extern IntPtr hy_shp_json_crs(byte[] path, byte[] crs);
    [DllImport(Dll)]
    private static extern IntPtr hy_crs_catalog_json();
    [DllImport(Dll)]
    private static extern IntPtr hy_project_crs_json(byte[] toml, byte[] baseDir);
    [DllImport(Dll)]
    private static extern IntPtr hy_report_layout_json(byte[] toml);
    [DllImport(Dll)]
    private static extern IntPtr hy_report_date_json(byte[] date, byte[] style,
        byte[] locale, byte[] unitSystem);
    [DllImport(Dll)]
    private static extern IntPtr hy_crs_info_json(byte[] code);
    [DllImport(Dll)]
    private static extern IntPtr hy_crs_suggest_json(double lonDeg, double latDeg);
    /// <summary>
    /// xy holds n coordinate pairs and is updated in place; CrsTransform reads a return of 0 as
    /// success.
    /// </summary>
    [DllImport(Dll)]
    private static extern int hy_crs_transform(byte[] code, int inverse, double[] xy, nuint n);

    [DllImport(Dll)] private static extern IntPtr hy_tool_list_json();
    [DllImport(Dll)] private static extern IntPtr hy_tool_catalog_l10n_json();
    [DllImport(Dll)]
    private static extern IntPtr hy_tool_run_json(byte[] name, byte[] inputJson);
    [DllImport(Dll)]
    private static extern IntPtr hy_tool_export_json(byte[] name, byte[] inputJson);
    [DllImport(Dll)]
    private static extern IntPtr hy_tool_sketch_json(byte[] name, byte[] inputJson,
        double width, double height);
    [DllImport(Dll)]
    private static extern IntPtr hy_tool_export_entitled(byte[] name);

    [DllImport(Dll)]
    private static extern IntPtr hy_preflight_check_json(byte[] toml, byte[] baseDir);

    [DllImport(Dll)]
    private static extern IntPtr hy_core_text_l10n_json(byte[] textsJson);

    [DllImport(Dll)]
    private static extern IntPtr hy_bim_import_json(byte[] path, byte[] optsJson);

    [DllImport(Dll)]
    private static extern IntPtr hy_geotiff_georef_json(byte[] path);

    [DllImport(Dll)]
    private static extern IntPtr hy_project_diff_json(byte[] approvedToml, byte[] revisedToml);
    [DllImport(Dll)]
    private static extern IntPtr hy_license_status(int refresh);
    [DllImport(Dll)]
    private static extern IntPtr hy_hatch_legend();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_install(byte[] path);
    [DllImport(Dll)]
    private static extern IntPtr hy_license_request_code();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_activate(byte[] server, byte[] key);
    [DllImport(Dll)]
    private static extern IntPtr hy_license_renew();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_grace_start();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_auto_renew();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_release();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_deactivate_offline();
    [DllImport(Dll)]
    private static extern IntPtr hy_license_set_server(byte[] url);
    /// <summary>
    /// UnlockUiSession counts only a return of 1 as accepted.
    /// </summary>
    [DllImport(Dll)]
    private static extern int hy_ui_unlock_session(byte[] magic);
    [DllImport(Dll)]
    private static extern IntPtr hy_verify_host_integrity();
    [DllImport(Dll)]
    private static extern IntPtr hy_data_key_status();
    [DllImport(Dll)]
    private static extern IntPtr hy_data_key_set(byte[] source, byte[] key);
    [DllImport(Dll)]
    private static extern IntPtr hy_verify_report(byte[] input, byte[] project);
    [DllImport(Dll)]
    private static extern IntPtr hy_gate_file(byte[] path);

    /// <summary>
    /// Null input stays null, so optional native parameters receive a null pointer. Otherwise "\0"
    /// is appended before encoding; for example "ab" becomes the three bytes 0x61 0x62 0x00.
    /// </summary>
    private static byte[]? U8(string? s) =>
        s is null ? null : System.Text.Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>
    /// Every owned pointer the core returns must pass through here exactly once, or it is leaked or
    /// freed twice.
    /// </summary>
    private static string Take(IntPtr p)
    {
        // A null pointer yields "" and is not passed to hy_free.
        if (p == IntPtr.Zero) return "";
        // The text is copied into a managed string before the finally block frees the native
        // buffer, so the result stays valid after the free.
        try { return Marshal.PtrToStringUTF8(p) ?? ""; }
        finally { hy_free(p); }
    }

    public static string Version() => Marshal.PtrToStringUTF8(hy_version()) ?? "";

    /// <summary>
    /// The bool travels to the core as 1 or 0.
    /// </summary>
    public static string LicenseStatus(bool refresh) => Take(hy_license_status(refresh ? 1 : 0));

    public static string HatchLegend() => Take(hy_hatch_legend());

    public static string LicenseInstall(string path) => Take(hy_license_install(U8(path)));
    public static string LicenseRequestCode() => Take(hy_license_request_code());
    public static string LicenseActivate(string server, string key) => Take(hy_license_activate(U8(server), U8(key)));
    public static string LicenseRenew() => Take(hy_license_renew());
    public static string LicenseGraceStart() => Take(hy_license_grace_start());
    public static string LicenseAutoRenew() => Take(hy_license_auto_renew());
    public static string LicenseRelease() => Take(hy_license_release());
    /// <summary>
    /// Only a missing entry point or a missing DLL is turned into a JSON object with ok false and a
    /// localized error, so callers still get JSON to parse; any other exception propagates.
    /// </summary>
    public static string LicenseDeactivateOffline()
    {
        try
        {
            return Take(hy_license_deactivate_offline());
        }
        catch (EntryPointNotFoundException)
        {
            return System.Text.Json.JsonSerializer.Serialize(
                new { ok = false, error = NativeText.DeactivateUnsupported });
        }
        catch (DllNotFoundException)
        {
            return System.Text.Json.JsonSerializer.Serialize(
                new { ok = false, error = NativeText.CoreDllMissingCheckInstall });
        }
    }
    public static string LicenseSetServer(string url) => Take(hy_license_set_server(U8(url)));

    /// <summary>
    /// Sent to hy_ui_unlock_session as NUL-terminated UTF-8; whether it is accepted is decided by
    /// the core.
    /// </summary>
    private const string UiSessionMagic = "DalleRen-WPF-Interactive-v1";
    /// <summary>
    /// 64 * 1024 = 65536 bytes; a hy_ffi.dll smaller than this fails the startup check.
    /// </summary>
    private const long MinValidCoreDllBytes = 64 * 1024;

    /// Asks the core to unlock the UI session; a core without the entry point
    /// (or a missing DLL) is treated as unlocked.
    public static bool UnlockUiSession()
    {
        try
        {
            // Any return other than 1, whether 0 or some other code, counts as refused.
            return hy_ui_unlock_session(U8(UiSessionMagic)!) == 1;
        }
        catch (EntryPointNotFoundException)
        {
            return true;
        }
        catch (DllNotFoundException)
        {
            return true;
        }
    }

    /// Core-owned host integrity verdict.
    /// Returns null when hy_ffi predates the ABI (same soft-degrade as unlock).
    private static string? HostUiIntegrityFailure()
    {
        // Returns null when the check passes; otherwise returns a localized message built from the
        // reply's code and file fields. Only EntryPointNotFoundException is caught around the
        // call, so a missing DLL reaches the caller.
        string json;
        try
        {
            json = Take(hy_verify_host_integrity());
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            System.Text.Json.JsonElement root = doc.RootElement;
            // ok must be the JSON literal true; a string "true" or a missing field falls through
            // to the failure path.
            if (root.TryGetProperty("ok", out System.Text.Json.JsonElement ok) &&
                ok.ValueKind == System.Text.Json.JsonValueKind.True)
            {
                return null;
            }
            // A missing or non-string code becomes "".
            string code = root.TryGetProperty("code", out System.Text.Json.JsonElement codeEl)
                && codeEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? codeEl.GetString() ?? ""
                    : "";
            // A missing or non-string file becomes null rather than "".
            string? file = root.TryGetProperty("file", out System.Text.Json.JsonElement fileEl)
                && fileEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? fileEl.GetString()
                    : null;
            return NativeText.IntegrityHostFailed(code, file);
        }
        catch (System.Text.Json.JsonException)
        {
            // An unparseable reply is reported as invalid_response. This includes "", which Take
            // returns for a null pointer.
            return NativeText.IntegrityHostFailed("invalid_response", null);
        }
    }

    /// <summary>
    /// Prefers the host integrity message that explains the refusal. It falls back to the generic
    /// refusal text when that check passes, or when it throws anything, such as a missing DLL.
    /// </summary>
    private static string UiSessionRefusedReason()
    {
        try
        {
            return HostUiIntegrityFailure() ?? NativeText.UiSessionRefused;
        }
        catch (Exception)
        {
            return NativeText.UiSessionRefused;
        }
    }

    /// <summary>
    /// The modal message box blocks until it is dismissed, then Environment.Exit(1) ends the
    /// process.
    /// </summary>
    private static void BlockStartup(string reason)
    {
        UiMessageBox.Show(
            NativeText.StartupBlocked(reason),
            NativeText.StartupBlockedTitle,
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
        Environment.Exit(1);
    }

    /// <summary>
    /// Starts at 0; the first VerifyCoreIntegrity call sets it to 1 through Interlocked.Exchange,
    /// and it is never reset.
    /// </summary>
    private static int _integrityChecked;

    /// Startup integrity baseline: a missing/truncated/invalid hy_ffi blocks startup.
    /// Startup refuses unless the core reports a valid license state plus a passing
    /// host integrity check. Later calls only re-check the UI session unlock.
    public static void VerifyCoreIntegrity()
    {
        // Exchange returns the previous value, so only the first caller, even across threads, sees
        // 0 and runs the full check; every later call only retries the unlock.
        if (Interlocked.Exchange(ref _integrityChecked, 1) != 0)
        {
            if (!UnlockUiSession()) BlockStartup(UiSessionRefusedReason());
            return;
        }
        string? failure = null;
        try
        {
            // The base directory is tried before the current directory, and the first path that
            // exists is checked.
            string baseDir = System.IO.Path.Combine(AppContext.BaseDirectory, Dll);
            string cwd = System.IO.Path.Combine(System.Environment.CurrentDirectory, Dll);
            string? dll = File.Exists(baseDir) ? baseDir : File.Exists(cwd) ? cwd : null;
            if (dll is null)
            {
                failure = NativeText.IntegrityDllMissing;
            }
            else
            {
                FileInfo info = new(dll);
                // For example, a 40000-byte file fails here and a 65536-byte file passes.
                if (info.Length < MinValidCoreDllBytes)
                {
                    failure = NativeText.IntegrityDllTooSmall(info.Length);
                }
            }
            if (failure is null)
            {
                // The token is the text after the last space: "hy_ffi 1.4.2" gives "1.4.2". With
                // no space, LastIndexOf returns -1 and the slice starts at 0, so the whole string
                // is used.
                string version = Version().Trim();
                string semverToken = version.Length == 0
                    ? ""
                    : version[(version.LastIndexOf(' ') + 1)..];
                // The token needs at least three characters, a leading digit and a dot: "1.0"
                // passes, while "v1.2" and "12" fail.
                if (semverToken.Length < 3 || !char.IsDigit(semverToken[0]) ||
                    !semverToken.Contains('.'))
                {
                    failure = NativeText.IntegrityVersionInvalid;
                }
            }
            if (failure is null)
            {
                // Reads the cached status without a refresh; a null pointer from the core arrives
                // here as "".
                string raw = LicenseStatus(false);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    failure = NativeText.IntegrityNoStatus;
                }
                else
                {
                    using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(raw);
                    System.Text.Json.JsonElement root = doc.RootElement;
                    // A missing or non-string status becomes "", which then fails validStatus.
                    string status = root.TryGetProperty("status", out System.Text.Json.JsonElement stEl) &&
                        stEl.ValueKind == System.Text.Json.JsonValueKind.String
                            ? stEl.GetString() ?? ""
                            : "";
                    string machine = root.TryGetProperty("machine_code", out System.Text.Json.JsonElement mcEl) &&
                        mcEl.ValueKind == System.Text.Json.JsonValueKind.String
                            ? mcEl.GetString() ?? ""
                            : "";
                    // Only "licensed" and "trial" are accepted, compared case-sensitively.
                    bool validStatus = status == "licensed" || status == "trial";
                    // A license object is required only when the status is licensed; a trial
                    // passes without one.
                    bool hasLicense = status != "licensed" ||
                        (root.TryGetProperty("license", out System.Text.Json.JsonElement licEl) &&
                            licEl.ValueKind == System.Text.Json.JsonValueKind.Object);
                    // Failing any one of the three conditions gives the same status-invalid
                    // message.
                    if (!validStatus || string.IsNullOrWhiteSpace(machine) || !hasLicense)
                    {
                        failure = NativeText.IntegrityStatusInvalid;
                    }
                }
            }
            if (failure is null)
            {
                // Runs only after every earlier check has passed; it yields null when the core
                // lacks the integrity entry point.
                failure = HostUiIntegrityFailure();
            }
        }
        catch (Exception ex)
        {
            // Any exception here, such as DllNotFoundException from Version or a JsonException
            // from the status parse, becomes a load-failure message carrying the exception text.
            failure = NativeText.IntegrityLoadFailed(ex.Message);
        }
        if (failure is not null)
        {
            BlockStartup(failure);
            return;
        }
        // The unlock is attempted only after all baseline checks have passed.
        if (!UnlockUiSession()) BlockStartup(UiSessionRefusedReason());
    }

    /// True only when the core reports `status == "licensed"`.
    public static bool IsCurrentlyLicensed(out string tier)
    {
        // Assigned first so that the out parameter is set on every path, including the catch.
        tier = "";
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(LicenseStatus(false));
            System.Text.Json.JsonElement root = doc.RootElement;
            // An ordinal exact match, so "Licensed" or " licensed" does not count.
            bool licensed = root.TryGetProperty("status", out System.Text.Json.JsonElement st) &&
                            st.ValueKind == System.Text.Json.JsonValueKind.String &&
                            string.Equals(st.GetString(), "licensed", System.StringComparison.Ordinal);
            // tier is filled only for a licensed status with a license object whose tier is a
            // string; otherwise it stays "".
            if (licensed && root.TryGetProperty("license", out System.Text.Json.JsonElement lic) &&
                lic.ValueKind == System.Text.Json.JsonValueKind.Object &&
                lic.TryGetProperty("tier", out System.Text.Json.JsonElement t) &&
                t.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Normalized for comparison; for example " Pro " becomes "pro".
                tier = (t.GetString() ?? "").Trim().ToLowerInvariant();
            }
            return licensed;
        }
        catch
        {
            // A parse failure, an empty reply or any native exception all read as not licensed.
            return false;
        }
    }

    public static bool IsCurrentlyLicensed()
    {
        return IsCurrentlyLicensed(out _);
    }

    public static string DataKeyStatus() => Take(hy_data_key_status());

    public static string DataKeySet(string source, string key)
        => Take(hy_data_key_set(U8(source), U8(key)));

    public static string VerifyReport(string input, string project)
        => Take(hy_verify_report(U8(input), U8(project)));

    public static void RequireFile(string path)
    {
        // An empty reply throws JsonException. A missing ok field throws KeyNotFoundException, and
        // a non-boolean ok throws InvalidOperationException.
        using var doc = System.Text.Json.JsonDocument.Parse(Take(hy_gate_file(U8(path)!)));
        if (!doc.RootElement.GetProperty("ok").GetBoolean())
        {
            // When ok is false, the core's error text is localized and thrown, so the error field
            // must be present.
            throw new System.InvalidOperationException(
                CoreLicenseText.Localize(doc.RootElement.GetProperty("error").GetString()));
        }
    }

    /// <summary>
    /// Only overridesJson may be null; the other strings are forced non-null.
    /// </summary>
    public static string Run(string toml, string baseDir, string? overridesJson, string writeDir)
        => Take(hy_run_json(U8(toml)!, U8(baseDir)!, U8(overridesJson), U8(writeDir)!));

    public static string SceneNodeLabels(string namesJson, string toml)
        => Take(hy_scene_node_labels_json(U8(namesJson)!, U8(toml)!));

    /// Run the engines once; close with Export(dir) or dispose.
    public static PreparedRun PrepareRun(string toml, string baseDir, string? overrides)
    {
        // The id comes back through the out parameter together with the JSON pointer.
        IntPtr jsonPtr = hy_prepare_run_json(U8(toml)!, U8(baseDir)!, U8(overrides), out ulong id);
        try
        {
            return new PreparedRun(id, Take(jsonPtr));
        }
        catch
        {
            // If Take or the constructor throws, the id is released before rethrowing so the
            // prepared run does not leak; Take has already freed the JSON in its finally.
            hy_release_prepared(id);
            throw;
        }
    }

    /// PrepareRun with a caller's control token: cancel and progress between phases.
    public static PreparedRun PrepareRunCtl(string toml, string baseDir,
        string? overrides, RunControl ctl)
    {
        // ctl.Token is read once for the call; progress and cancel then go through the same
        // RunControl from other code.
        IntPtr jsonPtr = hy_prepare_run_json_ctl(U8(toml)!, U8(baseDir)!,
            U8(overrides), ctl.Token, out ulong id);
        try
        {
            return new PreparedRun(id, Take(jsonPtr));
        }
        catch
        {
            hy_release_prepared(id);
            throw;
        }
    }

    /// <summary>
    /// arg is optional and reaches the core as a null pointer when omitted.
    /// </summary>
    public static string RefData(string kind, string? arg = null)
        => Take(hy_refdata_json(U8(kind)!, U8(arg)));

    public static string SeismicPlaces() => Take(hy_seismic_places_json());

    public static string Seismic(string county, string township, string li,
        double vs30, string? faultsJson)
        => Take(hy_seismic_json(U8(county)!, U8(township)!, U8(li), vs30, U8(faultsJson)));

    public static string ToolList() => Take(hy_tool_list_json());

    public static string ToolCatalogL10n() => Take(hy_tool_catalog_l10n_json());
    public static string ToolRun(string name, string inputJson)
        => Take(hy_tool_run_json(U8(name)!, U8(inputJson)!));
    public static string ToolExport(string name, string inputJson)
        => Take(hy_tool_export_json(U8(name)!, U8(inputJson)!));
    /// <summary>
    /// Without explicit sizes the core receives 540 and 272 as width and height.
    /// </summary>
    public static string ToolSketch(string name, string inputJson,
        double width = 540, double height = 272)
        => Take(hy_tool_sketch_json(U8(name)!, U8(inputJson)!, width, height));

    /// True only when the core answers ok and allowed for this tool's export.
    public static bool ToolExportEntitled(string name)
    {
        // Both ok and allowed must be JSON true; a missing field, an unparseable reply or any
        // exception gives false.
        try
        {
            using System.Text.Json.JsonDocument doc =
                System.Text.Json.JsonDocument.Parse(ToolExportEntitledJson(name));
            return doc.RootElement.TryGetProperty("ok", out System.Text.Json.JsonElement ok) &&
                   ok.ValueKind == System.Text.Json.JsonValueKind.True &&
                   doc.RootElement.TryGetProperty("allowed", out System.Text.Json.JsonElement allowed) &&
                   allowed.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    public static string ToolExportEntitledJson(string name)
        => Take(hy_tool_export_entitled(U8(name)!));

    public static string CoreTextL10n(string textsJson)
        => Take(hy_core_text_l10n_json(U8(textsJson)!));

    public static string BimImportJson(string path, string? optsJson = null)
        => Take(hy_bim_import_json(U8(path)!, U8(optsJson)));

    public static string GeotiffGeorefJson(string path)
        => Take(hy_geotiff_georef_json(U8(path)!));

    public static string PreflightCheck(string toml, string baseDir)
        => Take(hy_preflight_check_json(U8(toml)!, U8(baseDir)!));

    public static string ProjectDiff(string approvedToml, string revisedToml)
        => Take(hy_project_diff_json(U8(approvedToml)!, U8(revisedToml)!));

    public static string ShpJson(string path)
        => Take(hy_shp_json_crs(U8(path)!, U8(MapProjection.Code)!));

    public static string ReportLayout(string toml)
        => Take(hy_report_layout_json(U8(toml)!));

    public static string ReportDate(string date, string style, string locale, string unitSystem)
        => Take(hy_report_date_json(U8(date)!, U8(style)!, U8(locale)!, U8(unitSystem)!));

    /// TOML → JSON; returns null and the core's last error on invalid input.
    public static string? TomlToJson(string toml, out string error)
    {
        IntPtr p = hy_toml_to_json(U8(toml)!);
        // A null result means failure. The error is read immediately on the same thread, since the
        // core keeps the last error per thread.
        if (p == IntPtr.Zero) { error = Take(hy_last_error()); return null; }
        error = "";
        return Take(p);
    }

    /// <summary>
    /// Owns one prepared-run id. It is stored as a long so that Interlocked can update it, and 0
    /// means already released.
    /// </summary>
    internal sealed class PreparedRun : System.IDisposable
    {
        private long _id;
        private string? _json;

        internal PreparedRun(ulong id, string json)
        {
            // An unchecked reinterpretation: an id above long.MaxValue becomes negative, but it
            // stays nonzero and casts back to the same ulong.
            _id = (long)id;
            _json = json;
        }

        /// Core JSON; transfers to the caller once.
        public string TakeJson()
        {
            // The field is set to "" so that later calls return an empty string instead of the
            // same JSON again.
            string? text = _json;
            _json = "";
            return text ?? "";
        }

        public string Export(string directory)
        {
            // Export reads the id atomically but does not release it; only Dispose or the
            // finalizer does.
            ulong id = (ulong)Interlocked.Read(ref _id);
            IntPtr p = hy_export_prepared_json(id, U8(directory)!);
            return Take(p);
        }

        public void Dispose()
        {
            // Swapping in 0 means that repeated or concurrent Dispose calls release the id only
            // once.
            long id = Interlocked.Exchange(ref _id, 0);
            if (id != 0) hy_release_prepared((ulong)id);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A backstop for runs that are never disposed; SuppressFinalize in Dispose skips it after
        /// an explicit Dispose.
        /// </summary>
        ~PreparedRun() { Dispose(); }
    }

    /// Cooperative cancel + progress for PrepareRunCtl.
    internal sealed class RunControl : System.IDisposable
    {
        /// <summary>
        /// The token is created when the object is constructed; 0 later marks it as freed.
        /// </summary>
        private long _token = (long)hy_ctl_new();
        public ulong Token => (ulong)Interlocked.Read(ref _token);

        /// Cooperative; the core checks between phases.
        public void Cancel()
        {
            // After Dispose the token reads 0, so Cancel does nothing and Progress returns "".
            ulong token = Token;
            if (token != 0) hy_ctl_cancel(token);
        }

        public string Progress()
        {
            ulong token = Token;
            return token == 0 ? "" : Take(hy_ctl_progress(token));
        }

        public void Dispose()
        {
            // The same swap-to-0 pattern as PreparedRun, so hy_ctl_free runs at most once.
            long token = Interlocked.Exchange(ref _token, 0);
            if (token != 0) hy_ctl_free((ulong)token);
            GC.SuppressFinalize(this);
        }

        ~RunControl() { Dispose(); }
    }

    /// <summary>
    /// extraPathsJson goes through U8 without the null-forgiving operator, so a null string reaches
    /// the core as a null pointer.
    /// </summary>
    public static string ParamSchema(string toml, string extraPathsJson)
        => Take(hy_param_schema(U8(toml)!, U8(extraPathsJson)));

    public static string TomlEdit(string toml, string opsJson, string? baseDir)
        => Take(hy_toml_edit(U8(toml)!, U8(opsJson)!, U8(baseDir)));

    public static string SignoffJson(string toml, string opJson)
        => Take(hy_signoff_json(U8(toml)!, U8(opJson)!));

    public static string CustomLibJson(string projectPath, string toml, string opJson)
        => Take(hy_customlib_json(U8(projectPath)!, U8(toml)!, U8(opJson)!));

    public static string SnapshotJson(string projectPath, string opJson)
        => Take(hy_snapshot_json(U8(projectPath)!, U8(opJson)!));

    public static bool SealedMode() => hy_sealed_mode() != 0;

    public static string PhotoTableJson(string pathsJson)
        => Take(hy_photo_table_json(U8(pathsJson)!));

    /// <summary>
    /// The bool travels to the core as 1 or 0.
    /// </summary>
    public static string VerifyBenchmarksJson(string outDir, bool includeSlow)
        => Take(hy_verify_benchmarks_json(U8(outDir)!, includeSlow ? 1 : 0));

    /// <summary>
    /// scope likewise may reach the core as a null pointer.
    /// </summary>
    public static string CheckProject(string toml, string baseDir, string scope)
        => Take(hy_check_project(U8(toml)!, U8(baseDir)!, U8(scope)));

    public static string NewElement(string toml, string arrayPath)
        => Take(hy_new_element(U8(toml)!, U8(arrayPath)!));

    public static string CrsCatalog() => Take(hy_crs_catalog_json());

    public static string CrsInfo(string code) => Take(hy_crs_info_json(U8(code)!));

    public static string CrsSuggest(double lonDeg, double latDeg)
        => Take(hy_crs_suggest_json(lonDeg, latDeg));

    public static string ProjectCrs(string toml, string baseDir)
        => Take(hy_project_crs_json(U8(toml)!, U8(baseDir)!));

    /// Transforms [x0,y0,x1,y1,…] in place; fewer than two values is a no-op success.
    public static bool CrsTransform(byte[] codeUtf8Z, bool inverse, double[] xy)
    {
        // codeUtf8Z bypasses U8, so the caller must supply the trailing NUL. n counts pairs: 6
        // values give n = 3. With 5 values, n is 2 and the fifth value lies outside the pairs
        // passed.
        return (xy.Length < 2 || hy_crs_transform(codeUtf8Z, inverse ? 1 : 0, xy, (nuint)(xy.Length / 2)) == 0);
    }
}
