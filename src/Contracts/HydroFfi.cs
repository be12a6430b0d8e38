using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HydroStudio.Contracts;

/// <summary>
/// The machine-readable parameter schema (<c>param_schema</c>): the
/// contract's current default schema (a caller-supplied user override
/// schema layers on the native side; the app ships the default).
/// </summary>
internal sealed class ParamSchemaEnvelope : FfiResponseBase
{
    /// <summary>
    /// The default-stratum leaves; an absent field yields an empty list.
    /// </summary>
    [JsonPropertyName("leaves")]
    public List<ParamLeafDto> Leaves { get; init; } = new();
}

/// <summary>One schema leaf (default stratum).</summary>
internal sealed class ParamLeafDto
{
    /// <summary>
    /// The leaf's key path within the parameter file.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>One of the nine contract kinds (camelCase on the wire).</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    /// <summary>The schema default (scalars as strings, tables/lists nested).</summary>
    [JsonPropertyName("value")]
    public System.Text.Json.JsonElement Value { get; init; }

    /// <summary>
    /// Whether the leaf is written in the input file, as opposed to derived or virtual.
    /// </summary>
    [JsonPropertyName("in_file")]
    public bool InFile { get; init; }

    /// <summary>
    /// Only enum leaves carry choices; other kinds leave this empty.
    /// </summary>
    [JsonPropertyName("choices")]
    public List<ParamChoiceDto> Choices { get; init; } = new();

    /// <summary>
    /// Whether a numeric leaf takes whole numbers only.
    /// </summary>
    [JsonPropertyName("integer")]
    public bool Integer { get; init; }

    /// <summary>
    /// Null unless the leaf hangs under a virtual parent.
    /// </summary>
    [JsonPropertyName("virtual_parent")]
    public string? VirtualParent { get; init; }

    /// <summary>
    /// Nullable: set only for table kinds that declare a column count.
    /// </summary>
    [JsonPropertyName("columns")]
    public int? Columns { get; init; }

    [JsonPropertyName("element")]
    public string? Element { get; init; }

    [JsonPropertyName("formula")]
    public string? Formula { get; init; }
}

/// <summary>One choice of an enum leaf (value + visible label + gates).</summary>
internal sealed class ParamChoiceDto
{
    [JsonPropertyName("value")]
    public string Value { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    /// <summary>
    /// Every listed gate must hold for the choice to be offered; an empty list means the choice is
    /// never gated.
    /// </summary>
    [JsonPropertyName("requires")]
    public List<ParamReqDto> Requires { get; init; } = new();

    /// <summary>
    /// Null when the choice has no extra requirement text.
    /// </summary>
    [JsonPropertyName("needs")]
    public string? Needs { get; init; }
}

/// <summary>A choice gate — another leaf that must currently be true.</summary>
internal sealed class ParamReqDto
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    /// <summary>
    /// Whether the gating key is an integer-valued leaf.
    /// </summary>
    [JsonPropertyName("integer")]
    public bool Integer { get; init; }
}

/// <summary>
/// The contract-locked <c>toml_edit</c> reply plus the one app-added
/// <c>text</c> field: the edited INPUT file's text (the single canonical
/// edit core — exactly the TOML the contract envelope demands).
/// </summary>
internal sealed class TomlEditEnvelope : FfiResponseBase
{
    /// <summary>
    /// Null when the reply carries no edited text, for example on a failed edit.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; init; }
}

/// <summary>The contract-locked <c>check_project</c> reply.</summary>
internal sealed class CheckProjectEnvelope : FfiResponseBase
{
    /// <summary>
    /// Project-check findings as text lines; an empty list means nothing was reported.
    /// </summary>
    [JsonPropertyName("notes")]
    public List<string> Notes { get; init; } = new();
}

/// <summary>One required spec of the new-element draft.</summary>
internal sealed class NewElementFieldDto
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("integer")]
    public bool Integer { get; init; }

    [JsonPropertyName("choices")]
    public List<ParamChoiceDto> Choices { get; init; } = new();
}

/// <summary>The contract-locked <c>new_element</c> reply.</summary>
internal sealed class NewElementEnvelope : FfiResponseBase
{
    /// <summary>
    /// The specs a new element requires before it can be created.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<NewElementFieldDto> Fields { get; init; } = new();

    [JsonPropertyName("note")]
    public string? Note { get; init; }
}

/// <summary>
/// The contract-locked <c>run_progress</c> reply: the app's current
/// transient progress crossing of the single Job Engine heartbeat
/// (the run heartbeat read from its owning thread — the job
/// owner).
/// </summary>
internal sealed class RunProgressDto : FfiResponseBase
{
    /// <summary>
    /// The run's progress fraction; the range is not checked here.
    /// </summary>
    [JsonPropertyName("fraction")]
    public double Fraction { get; init; }

    /// <summary>
    /// Names the current stage, with detail as free text.
    /// </summary>
    [JsonPropertyName("stage")]
    public string Stage { get; init; } = "";

    [JsonPropertyName("detail")]
    public string Detail { get; init; } = "";
}
