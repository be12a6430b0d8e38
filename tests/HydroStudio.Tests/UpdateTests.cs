/*
 * Exercises the update center, the sealed-mode network guard, privacy telemetry and localized OS
 * error texts, all against a throwaway temp folder. Each test instance gets its own root and its
 * own random 32-byte Ed25519 seed, and manifests are signed with that seed and checked against its
 * public key, so the chain of trust stays inside the test. HTTP goes through StubHandler, which
 * answers in-process and counts calls. NetGuard test scopes turn sealed mode on or off around each
 * network-facing call. Center builds an UpdateCenter whose folders all sit under the root, and
 * WriteInstall lays down a minimal install for it to read, back up and restore.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace HydroStudio.Tests;

/// <summary>Sealed mode, UI language and the privacy store are process-wide, so these tests run alone.</summary>
[CollectionDefinition("update", DisableParallelization = true)]
public class UpdateCollection { }

/// <summary>Update center, sealed mode, privacy scrubbing and the error texts; no test touches the network.</summary>
[Collection("update")]
public class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts from its own empty folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "hs_update_tests_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both the signing side and the trusted key (PubHex) derive from this seed, so a manifest
    /// signed in one test never verifies in another.
    /// </summary>
    private readonly byte[] _seed = RandomNumberGenerator.GetBytes(32);

    public UpdateTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        // Cleanup is best effort: an IOException leaves the folder behind instead of failing the
        // test, but other exception types still surface.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Recomputed on each access; the same hex key is given to the center as its trusted offline
    /// key and passed directly to VerifyAndParseManifest.
    /// </summary>
    private string PubHex => Ed25519Crypto.ToHex(Ed25519Crypto.PublicKeyFromSeed(_seed));

    /// <summary>
    /// The package hash is 64 hex characters, the length of a SHA-256 digest. The single listed
    /// module is what the gate test later expects as the one cross-generation module.
    /// </summary>
    private static JsonObject Payload(string version = "1.2.0", string buildDate = "2026-06-01") => new()
    {
        ["product"] = "DalleRen", ["version"] = version, ["build_date"] = buildDate,
        ["impact_level"] = "Blue", ["package_sha256"] = new string('a', 64),
        ["new_modules"] = new JsonArray("滯洪池演算"),
    };

    /// <summary>
    /// Unlicensed snapshots get the trial tier. The default app version 1.0.0 is below the
    /// manifest's 1.2.0, so an update is pending unless app is overridden.
    /// </summary>
    private static LocalLicenseSnapshot Snap(string app = "1.0.0", bool licensed = false, bool perpetual = false, string maint = "")
        => new() { IsLicensed = licensed, Tier = licensed ? "pro" : "trial", Perpetual = perpetual, MaintenanceUntil = maint, AppVersion = app, VaultVersion = "2026.01" };

    /// <summary>Answers every request with the given body and counts the calls; no socket is opened.</summary>
    private sealed class StubHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        public string? LastBody;
        /// <summary>
        /// Reads the request body before calling the answer delegate, so the delegate and later
        /// asserts both see what would have been sent.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            // A request without content records null rather than an empty string.
            LastBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            return answer(request, LastBody);
        }
    }

    /// <summary>
    /// The install parameter only names the install subfolder, and its default matches the folder
    /// that WriteInstall fills.
    /// </summary>
    private UpdateCenter Center(HttpMessageHandler? handler = null, string install = "install") => new(new UpdateCenterOptions
    {
        CustomHttpHandler = handler,
        InstallDirectory = Path.Combine(_root, install),
        VaultDirectory = Path.Combine(_root, "vault"),
        RollbackRootDirectory = Path.Combine(_root, "rollback"),
        StagingRootDirectory = Path.Combine(_root, "staging"),
        TrustedOfflinePublicKeyHex = PubHex,
    });

    [Fact]
    public async Task CheckForUpdates_VerifiesSignedManifestFromLocalServer()
    {
        var signed = UpdateCenter.CreateSignedManifestJson(_seed, Payload());
        var handler = new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(signed) });
        // The local install is older than the manifest's 1.2.0, so the check has something to
        // offer.
        WriteInstall("1.0.0");
        // Sealed mode is off here; otherwise the check would short-circuit before reaching the
        // stub.
        using (NetGuard.EnterTestScope(false))
        using (var center = Center(handler))
        {
            // The loopback URL is never contacted, because the stub handler answers every request
            // in-process.
            var r = await center.CheckForUpdatesAsync("http://127.0.0.1:9", licenseOverride: Snap());
            Assert.True(r.Ok, r.Message);
            Assert.Equal("1.2.0", r.Manifest!.Version);
            Assert.Equal(NumericImpactLevel.Blue, r.Manifest.ImpactLevel);
            Assert.Equal(UpdateGateStatus.GreenFreeUpgrade, r.Decision!.Status);
            Assert.True(r.Decision.AllowDirectAppUpgrade);
            // The center keeps the very decision object it returned, not a copy.
            Assert.Same(r.Decision, center.LatestDecision);
        }
    }

    [Fact]
    public void VerifyManifest_RejectsTamperingAndForeignKeys()
    {
        var signed = UpdateCenter.CreateSignedManifestJson(_seed, Payload());
        // The clean round trip must pass first; err is shown as the failure message if it does
        // not.
        Assert.True(UpdateCenter.VerifyAndParseManifest(signed, PubHex, out var m, out var err), err);
        Assert.Equal("2026-06-01", m.BuildDate);

        // One changed byte in the signed payload breaks the signature.
        var doc = JsonNode.Parse(signed)!;
        var payload = (string)doc["payload"]!;
        // Replaces the last two characters and keeps the length: an ending of "7d" becomes "7e",
        // and any other ending becomes "7d", so the signed text always changes.
        doc["payload"] = payload[..^2] + (payload[^2..] == "7d" ? "7e" : "7d");
        Assert.False(UpdateCenter.VerifyAndParseManifest(doc.ToJsonString(), PubHex, out _, out _));

        // An outer copy that disagrees with the signed inner version is refused.
        var outer = JsonNode.Parse(signed)!;
        outer["manifest"]!["version"] = "9.9.9";
        Assert.False(UpdateCenter.VerifyAndParseManifest(outer.ToJsonString(), PubHex, out _, out _));

        // A manifest signed by another key fails against the trusted one.
        var otherPub = Ed25519Crypto.ToHex(Ed25519Crypto.PublicKeyFromSeed(RandomNumberGenerator.GetBytes(32)));
        Assert.False(UpdateCenter.VerifyAndParseManifest(signed, otherPub, out _, out _));

        using var center = Center();
        // The tampered envelope is also fed through the instance path, which must report the
        // signature/hash rejection status.
        var rejected = center.ProcessSignedManifestJson(doc.ToJsonString(), Snap());
        Assert.False(rejected.Ok);
        Assert.Equal(UpdateGateStatus.RejectedInvalidSignatureOrHash, rejected.Decision!.Status);
        // A rejected manifest must not become the center's latest verified manifest.
        Assert.Null(center.LatestVerifiedManifest);
    }

    [Fact]
    public void EntitlementGate_FollowsMaintenanceAndReadOnlyRules()
    {
        // The result is ignored here; the same payload verified successfully in the previous test.
        UpdateCenter.VerifyAndParseManifest(UpdateCenter.CreateSignedManifestJson(_seed, Payload()), PubHex, out var m, out _);

        // With the app already at the manifest version, no upgrade is offered.
        Assert.Equal(UpdateGateStatus.UpToDate, UpdateCenter.EvaluateEntitlementGate(Snap("1.2.0"), m, false).Status);

        // An unlicensed user with a read-only install directory is blocked, and the
        // direct-overwrite button is hidden.
        var ro = UpdateCenter.EvaluateEntitlementGate(Snap(), m, true);
        Assert.Equal(UpdateGateStatus.BlockedReadOnlyInstallDirectory, ro.Status);
        Assert.True(ro.HideDirectOverwriteUpgradeButton);

        // A perpetual licence whose maintenance ended before the manifest's build date blocks the
        // upgrade. It must still offer keeping the current version or buying maintenance, and list
        // the payload's single new module.
        var expired = UpdateCenter.EvaluateEntitlementGate(Snap(licensed: true, perpetual: true, maint: "2026-01-01"), m, false);
        Assert.Equal(UpdateGateStatus.BlockedPerpetualMaintenanceExpired, expired.Status);
        Assert.False(expired.AllowDirectAppUpgrade);
        Assert.True(expired.ShowKeepPerpetualOption && expired.ShowPurchaseMaintenanceOption);
        Assert.Single(expired.CrossGenNewModules);

        // The same perpetual licence with maintenance running past the build date gets the free
        // upgrade.
        var inMaintenance = UpdateCenter.EvaluateEntitlementGate(Snap(licensed: true, perpetual: true, maint: "2027-01-01"), m, false);
        Assert.Equal(UpdateGateStatus.GreenFreeUpgrade, inMaintenance.Status);
        Assert.True(inMaintenance.AllowDirectAppUpgrade);

        var patchPayload = Payload();
        // A same-generation patch whose baseline date falls before the maintenance end is expected
        // to be offered even though the main upgrade stays blocked.
        patchPayload["same_gen_patch"] = new JsonObject { ["version"] = "1.0.5", ["generation_baseline_date"] = "2025-12-01", ["package_sha256"] = new string('b', 64) };
        UpdateCenter.VerifyAndParseManifest(UpdateCenter.CreateSignedManifestJson(_seed, patchPayload), PubHex, out var withPatch, out _);
        var offered = UpdateCenter.EvaluateEntitlementGate(Snap(licensed: true, perpetual: true, maint: "2026-01-01"), withPatch, false);
        Assert.True(offered.AllowSameGenSecurityPatch);
        Assert.Equal("1.0.5", offered.AvailableSameGenPatch!.PatchVersion);
    }

    private void WriteInstall(string version)
    {
        var dir = Path.Combine(_root, "install");
        Directory.CreateDirectory(dir);
        // Each file embeds the version string, so a restore from the wrong slot or a tampered file
        // shows up as changed content.
        File.WriteAllText(Path.Combine(dir, "HydroStudio.exe"), "exe " + version);
        File.WriteAllText(Path.Combine(dir, "hy_ffi.dll"), "dll " + version);
        // ReadLocalAppVersionAndBuildDate reads this JSON, which is how later asserts learn which
        // version is installed.
        File.WriteAllText(Path.Combine(dir, "dalleren_version.json"), new JsonObject { ["version"] = version, ["build_date"] = "2026-01-01" }.ToJsonString());
    }

    [Fact]
    public void RollbackSlots_KeepNewestTwoAndRestoreOrRefuseTampered()
    {
        using var center = Center();
        foreach (var v in new[] { "1.0.0", "1.1.0", "1.2.0" })
        {
            WriteInstall(v);
            // Each backup captures whatever WriteInstall just wrote, labelled with that same
            // version.
            center.BackupCurrentToRollbackSlot(v, "2026-01-01", NumericImpactLevel.Green);
            // Spaces the backups apart in time; the listing below is expected newest first.
            Thread.Sleep(5);
        }
        WriteInstall("1.3.0");

        var slots = center.ListRollbackSlots();
        // Three backups were made, but only the newest two remain and 1.0.0 is gone.
        Assert.Equal(new[] { "1.2.0", "1.1.0" }, slots.Select(s => s.Version));

        // slots[1] is the 1.1.0 slot. A result that is not deferred means the files were replaced
        // right away, as the version read confirms.
        var back = center.RollbackToSlot(slots[1].SlotId, out _);
        Assert.True(back.Ok, back.Message);
        Assert.False(back.DeferredUntilExit);
        Assert.Equal("1.1.0", UpdateCenter.ReadLocalAppVersionAndBuildDate(Path.Combine(_root, "install")).AppVersion);

        // Appending to the backed-up exe in the 1.2.0 slot makes its content differ from what was
        // saved, so restoring from it must be refused.
        File.AppendAllText(Path.Combine(slots[0].SlotDirectory, "files", slots[0].ExeFileName), "tampered");
        Assert.False(center.RollbackToSlot(slots[0].SlotId, out _).Ok);
        Assert.False(center.RollbackToSlot("slot_missing", out _).Ok);
        // Both refused rollbacks leave the install at 1.1.0.
        Assert.Equal("1.1.0", UpdateCenter.ReadLocalAppVersionAndBuildDate(Path.Combine(_root, "install")).AppVersion);
    }

    [Fact]
    public async Task SealedMode_ShortCircuitsBeforeAnyRequest()
    {
        var handler = new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK));
        // Sealed mode is on for everything in this scope.
        using (NetGuard.EnterTestScope(true))
        using (var center = Center(handler))
        {
            // The background schedule refuses to start at all while sealed.
            Assert.False(center.StartBackgroundSchedule("http://127.0.0.1:9"));
            var check = await center.CheckForUpdatesAsync("http://127.0.0.1:9", licenseOverride: Snap());
            var download = await center.DownloadAndStageOnlineUpdateAsync("http://127.0.0.1:9", licenseOverride: Snap());
            Assert.True(check.ShortCircuitedBySealed && download.ShortCircuitedBySealed);
            // A different outbound channel is gated as well, and its message contains NetGuard's
            // sealed text.
            Assert.False(NetGuard.TryEnterChannelGate(OutboundChannelKind.TimestampWitnessSignature, out var msg));
            Assert.Contains(NetGuard.Message, msg);
            Assert.Equal(0, handler.Calls);
            Assert.Equal(0, NetGuard.ActualSocketTransmissions);
            // Although nothing was sent, the blocked update check is still counted against its
            // channel.
            Assert.True(NetGuard.GetChannelBlockedCount(OutboundChannelKind.SoftwareUpdateCheck) > 0);
        }
    }

    [Fact]
    public void SealedPolicy_MachineLockBeatsUserSwitch()
    {
        var policy = Path.Combine(_root, "policy");
        Directory.CreateDirectory(policy);
        // The policy folder argument points enterprise-policy detection at the temp folder instead
        // of a machine location.
        using (NetGuard.EnterTestScope(false, policy))
        {
            Assert.False(NetGuard.Sealed);
            // Without a machine policy, the user switch alone turns NetGuard.Sealed on and off.
            Assert.True(SealedModePolicyService.TrySetUserSealedMode(true, out _));
            Assert.True(SealedModePolicyService.Evaluate().IsUserPreferenceOn);
            Assert.True(NetGuard.Sealed);
            Assert.True(SealedModePolicyService.TrySetUserSealedMode(false, out _));
            Assert.False(SealedModePolicyService.Evaluate().IsSealedActive);
            Assert.False(NetGuard.Sealed);

            var file = Path.Combine(policy, NetGuard.EnterprisePolicyFileName);
            // A machine policy with a JSON boolean true locks sealed mode on.
            File.WriteAllText(file, "{\"sealed_locked\": true, \"organization\": \"Agency\"}");
            var eval = SealedModePolicyService.Evaluate();
            Assert.True(eval.IsMachinePolicyLocked && !eval.CanStandardUserDisable);
            Assert.True(NetGuard.DetectEnterpriseSealedPolicy(out var matched) && matched == file);
            // Once locked, a standard user cannot switch sealed mode off; the refusal returns the
            // fixed locked note and NetGuard stays sealed.
            Assert.False(SealedModePolicyService.TrySetUserSealedMode(false, out var refused));
            Assert.Equal(SealedModePolicyService.MachinePolicyLockedNote, refused);
            Assert.True(NetGuard.Sealed);

            // The string "true" is not accepted as a lock; only a real JSON boolean locks.
            File.WriteAllText(file, "{\"sealed_locked\": \"true\"}");
            Assert.False(SealedModePolicyService.Evaluate().IsMachinePolicyLocked);
        }
    }

    [Fact]
    public void ScrubCrashStackPaths_MasksEveryLocalPath()
    {
        // Covers a Windows drive path, a UNC share and a POSIX home path, plus a web URL that must
        // be left as is.
        var stack = "at A.B() in C:\\Users\\Alice Chen\\Projects\\Secret.cs:line 12\n" +
                    "at C.D() in \\\\fileserver\\share\\client\\dam.toml\n" +
                    "at E.F() in /home/alice/work/levee.toml:line 3 see https://example.org/x/y";
        var s = PrivacyTelemetryManager.ScrubCrashStackPaths(stack);
        Assert.DoesNotContain("Alice", s);
        Assert.DoesNotContain("fileserver", s);
        Assert.DoesNotContain("alice", s);
        // The ":line N" suffix after a masked path is kept.
        Assert.Contains(":line 12", s);
        Assert.Contains("https://example.org/x/y", s);
        // Splitting on the mask and subtracting one counts its occurrences: three masks give four
        // pieces, so exactly one mask per local path and none for the URL.
        Assert.Equal(3, s.Split(PrivacyTelemetryManager.MaskedPathText).Length - 1);
    }

    [Fact]
    public async Task CrashDraft_IsScrubbedSentOnceAndDeleted()
    {
        var manager = new PrivacyTelemetryManager(Path.Combine(_root, "privacy"));
        Exception ex;
        // Throwing and catching gives the exception a real stack trace for the draft.
        try { throw new IOException("cannot read D:\\Clients\\ACME\\bridge.toml"); } catch (IOException e) { ex = e; }
        manager.RecordCrashDraft(ex);
        Assert.True(manager.HasPendingCrashDraft());
        // The client folder named in the exception message must not appear in the draft either.
        Assert.DoesNotContain("ACME", manager.ReadPendingCrashDraft());
        Assert.True(Encoding.UTF8.GetByteCount(manager.ReadPendingCrashDraft()) < PrivacyTelemetryManager.MaxPayloadBytes);

        var handler = new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK));
        using (NetGuard.EnterTestScope(false))
        {
            // Sealed mode is off, so the approved draft reaches the stub handler.
            var (ok, declined, _) = await manager.SendApprovedCrashDraftOnceAsync("http://127.0.0.1:9", handler);
            Assert.True(ok && !declined);
        }
        Assert.Equal(1, handler.Calls);
        Assert.Contains(PrivacyTelemetryManager.MaskedPathText, handler.LastBody);
        // A successful send deletes the draft, so it is sent only once.
        Assert.False(manager.HasPendingCrashDraft());

        manager.RecordCrashDraft(ex);
        using (NetGuard.EnterTestScope(true))
        {
            // While sealed, sending is declined without calling the handler.
            var (ok, declined, _) = await manager.SendApprovedCrashDraftOnceAsync("http://127.0.0.1:9", handler);
            Assert.False(ok);
            Assert.True(declined);
        }
        Assert.Equal(1, handler.Calls);
        // The declined draft is discarded as well, not kept for a later retry.
        Assert.False(manager.HasPendingCrashDraft());
    }

    [Fact]
    public async Task StartupDiagnostic_OptInOnlyAndWeekly()
    {
        var manager = new PrivacyTelemetryManager(Path.Combine(_root, "privacy"));
        manager.RecordModuleExecution("滯洪池演算", true, 0);
        manager.RecordModuleExecution("箱涵配筋", false, 1001);
        var handler = new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK));
        var t0 = new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
        using (NetGuard.EnterTestScope(false))
        {
            // Nothing is sent before opt-in, even though module executions were recorded.
            Assert.False((await manager.TrySendStartupDiagnosticIfDueAsync("http://127.0.0.1:9", handler, t0)).Sent);
            Assert.Equal(0, handler.Calls);

            manager.OptIn = true;
            Assert.True((await manager.TrySendStartupDiagnosticIfDueAsync("http://127.0.0.1:9", handler, t0)).Sent);
            // The body carries the recorded execution values, here the 1001 from the second
            // module.
            Assert.Contains("1001", handler.LastBody);
            // Six days after a send is not yet due, but eight days is; the weekly interval falls
            // between those two.
            Assert.False((await manager.TrySendStartupDiagnosticIfDueAsync("http://127.0.0.1:9", handler, t0.AddDays(6))).Sent);
            Assert.True((await manager.TrySendStartupDiagnosticIfDueAsync("http://127.0.0.1:9", handler, t0.AddDays(8))).Sent);
        }
        Assert.Equal(2, handler.Calls);
        // The opt-in and the send date survive a restart.
        var reloaded = new PrivacyTelemetryManager(Path.Combine(_root, "privacy"));
        Assert.True(reloaded.OptIn);
    }

    [Fact]
    public void DeviceIdentity_NeutralAliasAndMonotonicLease()
    {
        // A blank alias falls back to a neutral label built from the machine id's last segment,
        // uppercased ("7f" becomes "7F"). A non-blank alias is only trimmed.
        Assert.Equal("工作站尾碼-7F", PrivacyTelemetryManager.ResolveNeutralDeviceAlias("  ", "mc-00a1-7f"));
        Assert.Equal("Office PC", PrivacyTelemetryManager.ResolveNeutralDeviceAlias(" Office PC ", "mc-00a1-7f"));
        var manager = new PrivacyTelemetryManager(Path.Combine(_root, "privacy"));
        var a = manager.IncrementMonotonicLeaseGeneration();
        // The lease generation is stored on disk, so a fresh manager on the same folder continues
        // from the previous value plus one.
        Assert.Equal(a + 1, new PrivacyTelemetryManager(Path.Combine(_root, "privacy")).IncrementMonotonicLeaseGeneration());
    }

    [Fact]
    public void OsErrorText_HeaderFollowsLanguage()
    {
        // The UI language is process-wide, so it is saved here and restored in finally.
        var saved = UiI18n.CurrentLanguage;
        try
        {
            UiI18n.CurrentLanguage = "zh-TW";
            var zh = OsErrorText.Describe(new UnauthorizedAccessException("Access to the path is denied."));
            Assert.StartsWith("存取遭拒：", zh);
            Assert.True(OsErrorText.StartsWithDescription(zh));
            UiI18n.CurrentLanguage = "en";
            // Localize swaps the Chinese description for its English text and keeps the
            // surrounding prefix and the original exception message.
            Assert.Equal("Save failed: Access denied: Access to the path is denied.", OsErrorText.Localize("Save failed: " + zh));
            // Text that does not begin with a known description is not treated as one.
            Assert.False(OsErrorText.StartsWithDescription("計算失敗"));
        }
        finally { UiI18n.CurrentLanguage = saved; }
    }

    [Fact]
    public async Task FailedHealthCheck_RestoresFilesInSubfolders()
    {
        using var center = Center();
        WriteInstall("1.0.0");
        // The file sits in a subfolder to check that restore walks nested folders, not just the
        // top level.
        var lib = Path.Combine(_root, "install", "runtimes", "lib.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(lib)!);
        File.WriteAllText(lib, "old");
        var stage = Path.Combine(_root, "stage_new");
        Directory.CreateDirectory(Path.Combine(stage, "runtimes"));
        File.WriteAllText(Path.Combine(stage, "runtimes", "lib.dll"), "new");

        // The health check always fails, which forces the automatic rollback.
        var res = await center.ExecuteAtomicUpgradeWithHealthGuardAsync(stage, "1.1.0", "1.0.0", "2026-01-01",
            NumericImpactLevel.Green, (_, _) => Task.FromResult(false));

        Assert.True(res.AutoHealedRollback);
        Assert.Equal("old", File.ReadAllText(lib));
    }
}
