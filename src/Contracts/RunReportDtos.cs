/*
 * Declares the JSON shapes of a tool run report. There is one row for each check or condition,
 * with its value, criterion, verdict and explanation. Checks are tallied separately as pass, fail
 * and undetermined, and conditions as met, not met and undetermined. Each row also exposes one
 * normalized verdict, so callers don't have to reconcile the status text with the pass flag.
 */
using System.Text.Json.Serialization;

namespace HydroStudio.Contracts;

/// <summary>工具檢核的一列結果。</summary>
internal sealed class ToolCheckDto
{
    [JsonPropertyName("item")]
    public string Item { get; init; } = "";

    [JsonPropertyName("value")]
    public string Value { get; init; } = "";

    [JsonPropertyName("criterion")]
    public string Criterion { get; init; } = "";

    [JsonPropertyName("pass")]
    public bool Pass { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    // Status 不是 "pass" / "fail" / "undetermined" 時，依 Pass 推定。
    [JsonIgnore] public bool IsCondition => Role == "condition";
    /// <summary>
    /// For example, status "skipped" with pass true yields "pass", and an empty status with pass
    /// false yields "fail".
    /// </summary>
    [JsonIgnore] public string Verdict => Status is "pass" or "fail" or "undetermined" ? Status : Pass ? "pass" : "fail";

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    [JsonPropertyName("basis")]
    public string Basis { get; init; } = "";

    [JsonPropertyName("role")]
    public string Role { get; init; } = "check";

    [JsonPropertyName("outcome")]
    public string Outcome { get; init; } = "";
    /// <summary>
    /// Both flags are read from Verdict, so a row whose status is not recognized can never be
    /// undetermined.
    /// </summary>
    [JsonIgnore] public bool IsUndetermined => Verdict == "undetermined";
    [JsonIgnore] public bool IsFail => Verdict == "fail";
}

internal sealed class ToolCheckCountsDto
{
    [JsonPropertyName("pass")]
    public int Pass { get; init; }

    [JsonPropertyName("fail")]
    public int Fail { get; init; }

    [JsonPropertyName("undetermined")]
    public int Undetermined { get; init; }
}

/// <summary>
/// 條件計數——與檢核計數分開。
/// </summary>
internal sealed class ToolConditionCountsDto
{
    [JsonPropertyName("met")]
    public int Met { get; init; }

    [JsonPropertyName("not_met")]
    public int NotMet { get; init; }

    [JsonPropertyName("undetermined")]
    public int Undetermined { get; init; }
}
