using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HydroStudio.Contracts;

/// <summary>
/// One <c>tool_*</c> entry point's complete response — run / design /
/// apply. The native shape (<c>hydro_ffi.dll</c>) arrives in
/// <c>output</c>, with two additions the UI layer hangs application on:
/// <c>plain</c> — the NO-color render, byte-identical to the CLI text
/// rendering (what the tool view layer displays, verbatim);
/// <c>sketch</c> — the cross-section curve JSON, or null when n/a.
/// </summary>
internal sealed class ToolRunEnvelope : FfiResponseBase
{
    /// <summary>The NO-color plain-text render (byte-identical to CLI).</summary>
    [JsonPropertyName("plain")]
    public string? Plain { get; init; }

    // The structured ToolOutput, as the contract-locked FFI replies.
    [JsonPropertyName("output")]
    public ToolOutputDto? Output { get; init; }

    /// <summary>Cross-section sketch gateway: curve JSON, or null when n/a.</summary>
    [JsonPropertyName("sketch")]
    public JsonElement? Sketch { get; init; }
}

/// <summary>The app-decoded shape of one tool run — exactly the FFI
/// contract's <c>"output"</c> (the contract-locked replies,
/// unchanged from the native side).</summary>
internal sealed class ToolOutputDto
{
    /// <summary>
    /// Null when the reply carries no summary object; the counts below are then unknown, not zero.
    /// </summary>
    [JsonPropertyName("summary")]
    public ToolSummaryDto? Summary { get; init; }

    /// <summary>
    /// Identifies which tool produced this output; defaults to empty rather than null when the
    /// field is absent.
    /// </summary>
    [JsonPropertyName("tool")]
    public string Tool { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("basis")]
    public string Basis { get; init; } = "";

    /// <summary>
    /// Missing arrays deserialize to empty lists, so consumers can iterate without a null check.
    /// </summary>
    [JsonPropertyName("values")]
    public List<ToolValueDto> Values { get; init; } = new();

    [JsonPropertyName("text")]
    public List<string> Text { get; init; } = new();

    /// <summary>
    /// Each entry's status is one of pass, warn or fail, and the summary counts tally these
    /// categories.
    /// </summary>
    [JsonPropertyName("checks")]
    public List<ToolCheckDto> Checks { get; init; } = new();

    [JsonPropertyName("tables")]
    public List<ToolTableDto> Tables { get; init; } = new();

    [JsonPropertyName("notes")]
    public List<string> Notes { get; init; } = new();

    /// <summary>
    /// Suggested parameter changes; an empty list means the run offers nothing to apply.
    /// </summary>
    [JsonPropertyName("apply")]
    public List<ToolApplyDto> Apply { get; init; } = new();
}

/// <summary>The at-a-glance pass/warn/fail/condition totals.</summary>
internal sealed class ToolSummaryDto
{
    /// <summary>
    /// Both count groups are nullable, so a summary may carry only its text line.
    /// </summary>
    [JsonPropertyName("checks")]
    public ToolCheckCountsDto? Checks { get; init; }

    [JsonPropertyName("conditions")]
    public ToolConditionCountsDto? Conditions { get; init; }

    /// <summary>The one-line human-readable summary the CLI also prints.</summary>
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";
}

/// <summary>One display value of a <see cref="ToolOutputDto"/>.</summary>
internal sealed class ToolValueDto
{
    /// <summary>
    /// Stable identifier for the value; the label is what is shown to the user.
    /// </summary>
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    /// <summary>The display string (no class badge), e.g. "201.6" / "3.1189".</summary>
    [JsonPropertyName("value")]
    public string Value { get; init; } = "";

    /// <summary>
    /// Unit text shown beside the value; empty when the value has no unit.
    /// </summary>
    [JsonPropertyName("unit")]
    public string Unit { get; init; } = "";

    [JsonPropertyName("formula")]
    public string Formula { get; init; } = "";

    /// <summary>
    /// The design-code citation for this value, shown as text.
    /// </summary>
    [JsonPropertyName("ref")]
    public string Ref { get; init; } = "";
}

/// <summary>A rectangular table of a <see cref="ToolOutputDto"/>.</summary>
internal sealed class ToolTableDto
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    /// <summary>
    /// Rows are lists of cell strings; nothing here checks that each row's length matches the
    /// column count.
    /// </summary>
    [JsonPropertyName("columns")]
    public List<string> Columns { get; init; } = new();

    [JsonPropertyName("rows")]
    public List<List<string>> Rows { get; init; } = new();
}

/// <summary>One advisory-apply suggestion of a <see cref="ToolOutputDto"/>.</summary>
internal sealed class ToolApplyDto
{
    /// <summary>
    /// Names the parameter the suggestion targets; the suggested value is text, not a typed number.
    /// </summary>
    [JsonPropertyName("param")]
    public string Param { get; init; } = "";

    [JsonPropertyName("suggested")]
    public string Suggested { get; init; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    [JsonPropertyName("basis")]
    public string Basis { get; init; } = "";
}
