using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace HydroStudio
{
    /// <summary>
    /// V33.60.0 ATOMIC UPDATE CENTER — Options bag for optional constructor injection.
    /// Tests can pass a custom HttpMessageHandler and read-only flags via this bag.
    /// </summary>
    public sealed class UpdateCenterOptions
    {
        /// <summary>
        /// Replaces the default HTTP handler; when null the update center's normal client setup
        /// applies.
        /// </summary>
        public System.Net.Http.HttpMessageHandler? CustomHttpHandler { get; init; }
        public bool ForceInstallDirectoryReadOnlyForTest { get; init; }
        public string InstallDirectory { get; init; } = System.AppContext.BaseDirectory;
        /// <summary>
        /// Evaluated once per instance at construction, so a change to the environment variable is
        /// picked up by the next options bag, not an existing one.
        /// </summary>
        public string VaultDirectory { get; init; } = ResolveDefaultVaultDirectory();
        // V33.60.1 SENTINEL HARDENING — Absolute LocalApplicationData paths (NEVER relative).
        public string RollbackRootDirectory { get; init; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DalleRen", "rollback_slots");
        public string StagingRootDirectory { get; init; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DalleRen", "update_staging");
        /// <summary>
        /// Hex-encoded public key that offline update packages must be signed with; callers may
        /// override it through init.
        /// </summary>
        public string TrustedOfflinePublicKeyHex { get; init; } = "3c3f4b607d49ff53b5996d176988d76ada22d5a73e9769c8b5331b46426ce54e";
        // V33.60.1 SENTINEL HARDENING — Configurable rollback slot retention.
        // Production default = 2.
        public int MaxRollbackSlots { get; init; } = 2;

        public static string ResolveDefaultVaultDirectory()
        {
            // Whitespace-only values trim to empty and fall through to the roaming default.
            string? env = System.Environment.GetEnvironmentVariable("DALLEREN_VAULT_DIR")?.Trim();
            if (!string.IsNullOrEmpty(env)) return env!;
            string roaming = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(roaming, "DalleRen", "vault");
        }
    }

    /// <summary>
    /// V33.60.0 ATOMIC UPDATE CENTER — Result of an atomic directory swap attempt.
    /// </summary>
    public sealed record AtomicSwapResult
    {
        public bool Ok { get; init; }
        /// <summary>
        /// Set when the swap could not happen now and is postponed until the app exits.
        /// </summary>
        public bool DeferredUntilExit { get; init; }
        public bool AutoHealedRollback { get; init; }
        /// <summary>
        /// Empty unless the swap produced a version to report.
        /// </summary>
        public string ActiveVersionAfterSwap { get; init; } = "";
        public double ElapsedMilliseconds { get; init; }
        public string Message { get; init; } = "";
        public AutoHealEventRecord? HealRecord { get; init; }
    }
}
