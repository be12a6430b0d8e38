/*
 * Turns a referral JSON object into a ReferralSummary holding a list of ReferralRecord rows. Parse
 * reads each field through typed helpers that return an empty string, null, zero or false when the
 * key is absent or has the wrong JSON kind, so a malformed field does not throw. The code and
 * share link must pass format checks or become null. Counters and amounts come from the nested
 * stats object, and rows come from recent_records.
 */
using System.Text.Json;

namespace HydroStudio;

internal sealed class ReferralSummary
{
    public string LicenseNo = "";
    public string? Code;
    public string? ShareUrl;
    /// <summary>
    /// Stays as set unless the response carries a three-letter currency.
    /// </summary>
    public string Currency = "TWD";
    public bool ProgramEnabled;
    public bool Eligible;
    public double? RefereeRateOff;
    public double? ReferrerCreditRate;
    public double? MaxRedeemRatio;
    public int? LockDays;
    public int? CreditExpiryMonths;
    public long QuotedCount;
    public long PendingSeats;
    public long ConfirmedSeats;
    public decimal PendingCredit;
    public decimal AvailableCredit;
    public decimal ReservedCredit;
    public decimal RedeemedTotal;
    public readonly List<ReferralRecord> Records = new();

    /// <summary>
    /// Each helper accepts only one JSON kind, so a quoted number such as "5" yields null or zero,
    /// not 5. Int also gives null for 1.5 or a value past Int32, where TryGetInt32 fails, and Lng
    /// gives 0 in the same cases.
    /// </summary>
    private static string Str(JsonElement e, string k)
    { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return ""; return v.GetString() ?? ""; }
    private static double? Dbl(JsonElement e, string k)
    { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d)) return null; return d; }
    private static int? Int(JsonElement e, string k)
    { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var d)) return null; return d; }
    private static long Lng(JsonElement e, string k)
    { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var d)) return 0; return d; }
    private static decimal Dec(JsonElement e, string k)
    { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetDecimal(out var d)) return 0m; return d; }
    private static bool Bool(JsonElement e, string k)
    { return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True; }

    /// <summary>
    /// Keeps the link only if it has 1 to 512 characters and parses as an absolute http or https
    /// URI; any other scheme or a relative path gives null.
    /// </summary>
    private static string? SafeUrl(string s)
    {
        if (s.Length == 0 || s.Length > 512) return null;
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? s : null;
    }
    /// <summary>
    /// Trims the code, then requires 4 to 40 characters of uppercase ASCII letters, digits, hyphen
    /// or underscore. For example, " AB-12 " returns "AB-12", while "ab12" fails on its lowercase
    /// letters.
    /// </summary>
    private static string? SafeCode(string s)
    {
        var t = s.Trim();
        if (t.Length < 4 || t.Length > 40) return null;
        foreach (char c in t) { if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return null; }
        return t;
    }

    internal static ReferralSummary Parse(JsonElement r)
    {
        var s = new ReferralSummary
        {
            LicenseNo = Str(r, "license_no"),
            Code = SafeCode(Str(r, "referral_code")),
            ShareUrl = SafeUrl(Str(r, "share_url")),
            ProgramEnabled = Bool(r, "program_enabled"),
            Eligible = Bool(r, "eligible"),
            RefereeRateOff = Dbl(r, "referee_rate_off"),
            ReferrerCreditRate = Dbl(r, "referrer_credit_rate"),
            MaxRedeemRatio = Dbl(r, "max_redeem_ratio"),
            LockDays = Int(r, "lock_days"),
            CreditExpiryMonths = Int(r, "credit_expiry_months")
        };
        // For example, " twd" becomes "TWD"; a result of any other length keeps the default.
        var cur = Str(r, "currency").Trim().ToUpperInvariant();
        if (cur.Length == 3) s.Currency = cur;
        // r must be a JSON object here, because TryGetProperty throws for other kinds, unlike the
        // helpers. If stats is missing or not an object, all seven counters stay zero.
        if (r.TryGetProperty("stats", out var st) && st.ValueKind == JsonValueKind.Object)
        {
            s.QuotedCount = Lng(st, "quoted_count");
            s.PendingSeats = Lng(st, "pending_seats");
            s.ConfirmedSeats = Lng(st, "confirmed_seats");
            s.PendingCredit = Dec(st, "pending_credit");
            s.AvailableCredit = Dec(st, "available_credit");
            s.ReservedCredit = Dec(st, "reserved_credit");
            s.RedeemedTotal = Dec(st, "redeemed_credit_total");
        }
        if (r.TryGetProperty("recent_records", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in arr.EnumerateArray())
            {
                // Non-object entries are skipped and don't count toward the cap.
                if (it.ValueKind != JsonValueKind.Object) continue;
                s.Records.Add(new ReferralRecord
                {
                    Month = Str(it, "month"),
                    Plan = Str(it, "plan_category"),
                    Seats = Lng(it, "seats"),
                    Status = Str(it, "status"),
                    UnlockDate = Str(it, "unlock_date"),
                    Amount = Dec(it, "credit_amount")
                });
                // The check runs after each add, so the fiftieth kept row ends the loop and later
                // entries are ignored.
                if (s.Records.Count >= 50) break;
            }
        }
        return s;
    }
}

/// <summary>
/// Fields hold the raw strings from the response without any format check.
/// </summary>
internal sealed class ReferralRecord
{
    public string Month = "";
    public string Plan = "";
    public long Seats;
    public string Status = "";
    public string UnlockDate = "";
    public decimal Amount;
}
