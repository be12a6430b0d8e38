/*
 * Decides whether a sealed, no-outbound mode is active and blocks network use at three points when
 * it is. Sealed trusts two environment variables first and otherwise asks SealedModePolicyService,
 * writing both variables once the policy says sealed. Outbound features call TryEnterChannelGate
 * before doing anything. Clients from CreateClient wrap a SocketsHttpHandler in Handler, which
 * checks Sealed again on every send, and the socket ConnectCallback checks once more before any
 * connect. All counters are static, shared by every client and updated with Interlocked;
 * TestSealedScope swaps the variables and policy directories and puts them back on Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HydroStudio;

/// <summary>
/// Software-side "sealed mode" guardrail. It makes closed-domain deployment fail fast instead of opening a
/// network path.
///
/// Three enforcement points:
///   1. Master gate: NetGuard.TryEnterChannelGate(...). Every HTTP caller must get clearance from here.
///   2. HttpRequestMessage gate: NetGuard.Handler blocks both SendAsync and synchronous Send.
///   3. Socket gate: NetGuard.CreateClient installs ConnectCallback; failure precedes DNS/SYN/ACK.
/// </summary>
public static class NetGuard
{
    public const string EnvName = "DALLEREN_SEALED";
    /// <summary>
    /// Either variable name turns sealed mode on; Sealed copies this compatibility name into
    /// EnvName when only it is set.
    /// </summary>
    public const string CompatEnvName = "HY_SEALED_MODE";
    public const string EnterprisePolicyFileName = "enterprise_policy.json";

    public static string Message => UiI18n.Pick(
        "封閉模式已啟用：本程式不進行任何對外連線",
        "Sealed mode is on: this program makes no outbound connections",
        "閉域モードが有効です：本プログラムは外部への接続を一切行いません");

    /// <summary>
    /// Handler increments _outboundAttempts on each send. _blockedAttempts is raised by the gate,
    /// by Handler and by ConnectCallback. _shortCircuitedProbes is raised only by the gate, and
    /// _dnsResolutionAttempts only just before a socket connect.
    /// </summary>
    private static long _outboundAttempts;
    private static long _blockedAttempts;
    private static long _actualSocketTransmissions;
    private static long _shortCircuitedProbes;
    private static long _dnsResolutionAttempts;

    public static long OutboundAttempts => Interlocked.Read(ref _outboundAttempts);
    public static long BlockedAttempts => Interlocked.Read(ref _blockedAttempts);
    public static long ActualSocketTransmissions => Interlocked.Read(ref _actualSocketTransmissions);
    public static long ShortCircuitedProbes => Interlocked.Read(ref _shortCircuitedProbes);
    public static long DnsResolutionAttempts => Interlocked.Read(ref _dnsResolutionAttempts);
    /// <summary>
    /// The slot index is the channel's numeric value, so each read and increment first checks the
    /// bound. Casting to uint folds negatives into the same test: -1 becomes 4294967295, which is
    /// not below 5, so the call is skipped and the read returns 0.
    /// </summary>
    private static readonly long[] _channelBlockedCounts = new long[5];
    public static long GetChannelBlockedCount(OutboundChannelKind channel) =>
        (uint)channel < (uint)_channelBlockedCounts.Length ? Interlocked.Read(ref _channelBlockedCounts[(int)channel]) : 0;
    /// <summary>
    /// Channel values with no arm here fall through to the general outbound label.
    /// </summary>
    public static string GetChannelDisplayName(OutboundChannelKind channel) => channel switch
    {
        OutboundChannelKind.CloudLeaseActivationAndRenewal => UiI18n.Pick("雲端租約啟用與續期", "cloud lease activation & renewal", "クラウドリースの有効化・更新"),
        OutboundChannelKind.TimestampWitnessSignature => UiI18n.Pick("時間見證簽章", "time-witness signature", "時刻証明署名"),
        OutboundChannelKind.SoftwareUpdateCheck => UiI18n.Pick("軟體版本更新檢查", "software update check", "ソフトウェア更新の確認"),
        OutboundChannelKind.PublicHydroGeoDataQuery => UiI18n.Pick("線上公開水文地質資料查詢器", "online public hydrology / geology data query", "公開水文・地質データのオンライン照会"),
        OutboundChannelKind.AnonymousDiagnosticTelemetry => UiI18n.Pick("第二層匿名技術診斷與崩潰回報", "anonymous technical diagnostics & crash reports", "匿名の技術診断・クラッシュ報告"),
        _ => UiI18n.Pick("一般對外連線", "general outbound connection", "一般の外部接続"),
    };

    /// <summary>
    /// Rereads the machine policy on every access and discards the matched path.
    /// </summary>
    public static bool IsEnterprisePolicyLocked => DetectEnterpriseSealedPolicy(out _);

    public static bool Sealed
    {
        get
        {
            // The environment variables are checked before the policy, so a process that already
            // has them set never evaluates the policy again.
            if (SealedModePolicyService.IsSealedEnvSet(EnvName) || SealedModePolicyService.IsSealedEnvSet(CompatEnvName))
            {
                // Copying the compatibility flag into EnvName makes both names agree.
                if (!SealedModePolicyService.IsSealedEnvSet(EnvName)) Environment.SetEnvironmentVariable(EnvName, "1");
                return true;
            }
            // This path runs only when neither variable is set. When the policy is active, both
            // variables are written, so later reads take the cheap path above. Nothing in this
            // class clears them except TestSealedScope restoring earlier values.
            var policy = SealedModePolicyService.Evaluate();
            if (policy.IsSealedActive)
            {
                Environment.SetEnvironmentVariable(EnvName, "1");
                Environment.SetEnvironmentVariable(CompatEnvName, "1");
                return true;
            }
            return false;
        }
    }

    public static void Enable()
    {
        Environment.SetEnvironmentVariable(EnvName, "1");
        Environment.SetEnvironmentVariable(CompatEnvName, "1");
        // Both variables are set before listeners are told, so anything reading Sealed from the
        // notification already sees true.
        SealedModePolicyService.NotifyStateChanged();
    }

    /// <summary>
    /// Master gate: every external-facing functional module must call this, and must stop immediately when
    /// false is returned. Never use background connectivity probes to decide whether to show a sealed
    /// rejection screen; that would create outbound traffic while trying to stay sealed.
    /// </summary>
    public static bool TryEnterChannelGate(OutboundChannelKind channel, out string offlineStatusMessage)
    {
        // On refusal, three counters move: the short-circuit counter, the global blocked counter
        // and the channel's slot. Callers are expected to stop here, so Handler never counts the
        // same request again.
        if (Sealed)
        {
            Interlocked.Increment(ref _shortCircuitedProbes);
            Interlocked.Increment(ref _blockedAttempts);
            if ((uint)channel < (uint)_channelBlockedCounts.Length) Interlocked.Increment(ref _channelBlockedCounts[(int)channel]);
            offlineStatusMessage = UiI18n.Pick(
                Message + "（已於總閘門第一行硬性攔截「" + GetChannelDisplayName(channel) + "」，零網域名稱解析、零外部封包）",
                Message + " (“" + GetChannelDisplayName(channel) + "” was hard-blocked at the first line of the master gate; zero DNS lookups, zero outbound packets)",
                Message + "（総ゲートの最初の段階で「" + GetChannelDisplayName(channel) + "」を遮断しました。名前解決・外部パケットともにゼロ）");
            return false;
        }

        // An open gate always yields an empty message, never null.
        offlineStatusMessage = "";
        return true;
    }

    /// <summary>Backward-compatible synchronous gate. New interfaces should use TryEnterChannelGate(channel, out message).</summary>
    public static bool TryPassBackgroundProbeGate(OutboundChannelKind channel = OutboundChannelKind.SoftwareUpdateCheck) =>
        TryEnterChannelGate(channel, out _);

    /// <summary>Timestamp-witness channel. Only the report hash is sent.</summary>
    public static async Task<(bool Ok, bool Blocked, string Status, string TokenB64)> RequestTimestampWitnessAsync(
        string serverBaseUrl, string reportSha256Hex, CancellationToken cancellationToken = default)
    {
        // Blocked is true only when the gate refused. Empty-server and HTTP-status failures return
        // Blocked false so callers can tell policy from configuration.
        if (!TryEnterChannelGate(OutboundChannelKind.TimestampWitnessSignature, out var blockedMessage))
            return (false, true, blockedMessage, "");

        // A null URL is treated as empty, and trailing slashes are trimmed so the appended path
        // never starts with a doubled slash; "host/" becomes "host".
        var baseUrl = (serverBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl)) return (false, false, NetGuardText.TimestampNoServer, "");

        // Sealed can turn on between the gate and this send. Handler then throws
        // HttpRequestException instead of returning a tuple. Timeouts and transport errors are not
        // caught here either.
        using var client = CreateClient(TimeSpan.FromSeconds(10), OutboundChannelKind.TimestampWitnessSignature);
        // A null hash is sent as an empty string under the "sha256" property.
        var payload = JsonSerializer.Serialize(new THashRequest<string>(reportSha256Hex ?? ""));
        using var resp = await client.PostAsync(baseUrl + "/api/v1/timestamp",
            new StringContent(payload, Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The response body is returned as the token exactly as received, without decoding. A
        // non-success status returns only its number and an empty token.
        return resp.IsSuccessStatusCode
            ? (true, false, NetGuardText.TimestampDone, body)
            : (false, false, NetGuardText.TimestampHttpStatus((int)resp.StatusCode), "");
    }

    /// <summary>
    /// Online public-data query. The caller supplies the complete request URL.
    /// </summary>
    public static async Task<(bool Ok, bool Blocked, string Status, string ContentJson)> QueryPublicHydroGeoDataAsync(
        string requestUrl, CancellationToken cancellationToken = default)
    {
        if (!TryEnterChannelGate(OutboundChannelKind.PublicHydroGeoDataQuery, out var blockedMessage))
            return (false, true, blockedMessage, "");

        // The URL goes out unchanged; any exception from the send or the timeout reaches the
        // caller.
        using var client = CreateClient(TimeSpan.FromSeconds(15), OutboundChannelKind.PublicHydroGeoDataQuery);
        using var resp = await client.GetAsync(requestUrl, cancellationToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is returned only on success; on failure only the status code is reported.
        return resp.IsSuccessStatusCode
            ? (true, false, NetGuardText.PublicDataOk, body)
            : (false, false, NetGuardText.PublicDataHttpStatus((int)resp.StatusCode), "");
    }

    /// <summary>
    /// Master gate for a public map or data request: passes the request on when the public-data
    /// channel is open, else throws like a blocked send.
    /// </summary>
    public static HttpRequestMessage AllowPublic(HttpRequestMessage request)
    {
        // The request is disposed before throwing, so on refusal the caller must not reuse it.
        if (!TryEnterChannelGate(OutboundChannelKind.PublicHydroGeoDataQuery, out var blockedMessage))
        {
            request.Dispose();
            throw new HttpRequestException(blockedMessage);
        }
        return request;
    }

    /// <summary>
    /// Each counter is zeroed separately, so an increment racing with this loop can survive the
    /// reset.
    /// </summary>
    internal static void ResetCounters()
    {
        Interlocked.Exchange(ref _outboundAttempts, 0);
        Interlocked.Exchange(ref _blockedAttempts, 0);
        Interlocked.Exchange(ref _actualSocketTransmissions, 0);
        Interlocked.Exchange(ref _shortCircuitedProbes, 0);
        Interlocked.Exchange(ref _dnsResolutionAttempts, 0);
        for (var i = 0; i < _channelBlockedCounts.Length; i++)
            Interlocked.Exchange(ref _channelBlockedCounts[i], 0);
    }

    /// <summary>
    /// Unit-test switch only.
    /// </summary>
    internal static IDisposable EnterTestScope(bool enableSealed, string? enterprisePolicyDir = null,
        string? installerConfigDir = null, string? userPrefDir = null)
        => new TestSealedScope(enableSealed, enterprisePolicyDir, installerConfigDir, userPrefDir);

    /// <summary>Detect a machine-level sealed policy. Read-only, never connects outside.</summary>
    public static bool DetectEnterpriseSealedPolicy(out string matchedPolicyPath)
        => SealedModePolicyService.DetectMachineSecurityPolicy(out matchedPolicyPath, out _);

    /// <summary>
    /// Captures the current variables and directory overrides, installs test values, and restores
    /// the captured ones exactly once on Dispose.
    /// </summary>
    private sealed class TestSealedScope : IDisposable
    {
        private readonly string? _prevEnv;
        private readonly string? _prevCompatEnv;
        private readonly (string Policy, string Installer, string User) _prevDirs;
        private bool _disposed;

        public TestSealedScope(bool enableSealed, string? enterprisePolicyDir, string? installerConfigDir, string? userPrefDir)
        {
            _prevEnv = Environment.GetEnvironmentVariable(EnvName);
            _prevCompatEnv = Environment.GetEnvironmentVariable(CompatEnvName);
            _prevDirs = SealedModePolicyService.GetTestDirectoryOverrides();
            // Any null directory falls back to enterprisePolicyDir, and otherwise to a fixed temp
            // path. With only enterprisePolicyDir "P", all three become "P"; with all three null,
            // all use the temp path.
            var empty = enterprisePolicyDir ?? Path.Combine(Path.GetTempPath(), "DalleRen_EmptySealedTestScope");
            SealedModePolicyService.SetTestDirectoryOverrides(enterprisePolicyDir ?? empty,
                installerConfigDir ?? enterprisePolicyDir ?? empty, userPrefDir ?? enterprisePolicyDir ?? empty);
            // Passing null removes the variable. With enableSealed false, Sealed then depends only
            // on the policy found in the override directories.
            Environment.SetEnvironmentVariable(EnvName, enableSealed ? "1" : null);
            Environment.SetEnvironmentVariable(CompatEnvName, enableSealed ? "1" : null);
            // Counters are zeroed on entry so a test sees only its own attempts; Dispose does not
            // restore earlier counts.
            ResetCounters();
            SealedModePolicyService.NotifyStateChanged();
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the restored state is not overwritten
            // again.
            if (_disposed) return;
            _disposed = true;
            SealedModePolicyService.SetTestDirectoryOverrides(_prevDirs.Policy, _prevDirs.Installer, _prevDirs.User);
            // A captured null removes the variable again instead of leaving it empty.
            Environment.SetEnvironmentVariable(EnvName, _prevEnv);
            Environment.SetEnvironmentVariable(CompatEnvName, _prevCompatEnv);
            SealedModePolicyService.NotifyStateChanged();
        }
    }

    /// <summary>Every HTTP dispatch passes through this. In sealed mode it cannot reach real HttpClient.SendAsync.</summary>
    private sealed class Handler : DelegatingHandler
    {
        /// <summary>
        /// Used only to pick the per-channel blocked slot.
        /// </summary>
        private readonly OutboundChannelKind _channel;

        public Handler(HttpMessageHandler inner, OutboundChannelKind channel)
            : base(inner)
        {
            _channel = channel;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every call counts as an attempt, then exactly one of the blocked or transmission
            // counters moves.
            Interlocked.Increment(ref _outboundAttempts);
            if (Sealed)
            {
                Interlocked.Increment(ref _blockedAttempts);
                if ((uint)_channel < (uint)_channelBlockedCounts.Length) Interlocked.Increment(ref _channelBlockedCounts[(int)_channel]);
                throw new HttpRequestException(Message);
            }
            // Counted once the request passes to the inner handler, even if the connect later
            // fails or ConnectCallback refuses it.
            Interlocked.Increment(ref _actualSocketTransmissions);
            return base.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Mirrors SendAsync for synchronous HttpClient.Send, so neither path skips the check.
        /// </summary>
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref _outboundAttempts);
            if (Sealed)
            {
                Interlocked.Increment(ref _blockedAttempts);
                if ((uint)_channel < (uint)_channelBlockedCounts.Length) Interlocked.Increment(ref _channelBlockedCounts[(int)_channel]);
                throw new HttpRequestException(Message);
            }
            Interlocked.Increment(ref _actualSocketTransmissions);
            return base.Send(request, cancellationToken);
        }
    }

    /// <summary>
    /// This public overload defaults to the public-data channel, while the internal one defaults to
    /// the update-check channel.
    /// </summary>
    public static HttpClient CreateClient(TimeSpan timeout, OutboundChannelKind channel = OutboundChannelKind.PublicHydroGeoDataQuery)
        => CreateClient(timeout, CreateMonitoredSocketsHandler(), channel);

    /// <summary>
    /// An injected inner handler has no ConnectCallback, so only Handler's check applies to it.
    /// </summary>
    internal static HttpClient CreateClient(TimeSpan timeout, HttpMessageHandler innerHandler,
        OutboundChannelKind channel = OutboundChannelKind.SoftwareUpdateCheck)
        => new(new Handler(innerHandler, channel)) { Timeout = timeout };

    /// <summary>
    /// Each client gets its own handler; HttpClient's constructor disposes it along with the
    /// client.
    /// </summary>
    private static SocketsHttpHandler CreateMonitoredSocketsHandler() => new()
    {
        ConnectCallback = async (context, token) =>
        {
            // This check has no channel, so it raises the global blocked count but no per-channel
            // slot.
            if (Sealed)
            {
                Interlocked.Increment(ref _blockedAttempts);
                throw new HttpRequestException(Message);
            }

            // Counted here because connecting to a DnsEndPoint resolves the host name first.
            Interlocked.Increment(ref _dnsResolutionAttempts);
            // NoDelay turns off Nagle batching, so small writes go out at once.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, token).ConfigureAwait(false);
                // ownsSocket true means disposing the stream also closes the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // Disposes the socket on any connect failure, including cancellation, before
                // rethrowing.
                socket.Dispose();
                throw;
            }
        }
    };
}

/// <summary>Body of the timestamp-witness request: only the report hash is sent.</summary>
internal sealed record THashRequest<T>([property: System.Text.Json.Serialization.JsonPropertyName("sha256")] T Sha256);
