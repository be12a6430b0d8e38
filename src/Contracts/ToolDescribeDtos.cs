/*
 * Declares the JSON shapes of the engine's tool catalog. The list envelope adds a tools array to
 * the common response shell. Each tool carries its descriptive texts, optional sections and
 * parameter fields. A field links to a section through its group key and may carry choices, a
 * default, help text and a when clause. Lists default to empty, and optional parts stay null when
 * the engine leaves them out.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HydroStudio.Contracts;

/// <summary>
/// Pairs one key with a list of string values; both default to empty instead of null when the
/// engine leaves them out.
/// </summary>
internal sealed class ToolWhenDto
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("values")]
    public List<string> Values { get; init; } = [];
}

/// <summary>參數面板一列欄位的描述。</summary>
internal sealed class ToolFieldDto
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    /// <summary>此列所屬的段。</summary>
    [JsonPropertyName("group")]
    public string Group { get; init; } = "";

    [JsonPropertyName("unit")]
    public string? Unit { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement so that a number, string or boolean default survives without a
    /// fixed type. When the engine leaves it out, the element's ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("default")]
    public JsonElement Default { get; init; }

    /// <summary>
    /// Stays null when the engine sends no choices, unlike Fields, which defaults to an empty list.
    /// </summary>
    [JsonPropertyName("choices")]
    public List<ToolChoiceDto>? Choices { get; init; }

    [JsonPropertyName("when")]
    public ToolWhenDto? When { get; init; }

    [JsonPropertyName("help")]
    public string? Help { get; init; }

    [JsonPropertyName("advanced")]
    public bool Advanced { get; init; }
}

/// <summary>工具清單回應。</summary>
internal sealed class ToolListEnvelope : FfiResponseBase
{
    /// <summary>
    /// Defaults to an empty list, so an ok=false reply with no tools array still yields a list that
    /// can be iterated.
    /// </summary>
    [JsonPropertyName("tools")]
    public List<ToolInfoDto> Tools { get; init; } = [];
}

/// <summary>一個選項欄位的選項。</summary>
internal sealed class ToolChoiceDto
{
    [JsonPropertyName("value")]
    public string Value { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";
}

/// <summary>欄位分段（Key 對應 <see cref="ToolFieldDto.Group"/>）。</summary>
internal sealed class ToolGroupDto
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";
}

/// <summary>工具清單中的一個工具與其欄位描述。</summary>
internal sealed class ToolInfoDto
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("category")]
    public string Category { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    [JsonPropertyName("basis")]
    public string Basis { get; init; } = "";

    /// <summary>Null when the tool names no sections.</summary>
    [JsonPropertyName("groups")]
    public List<ToolGroupDto>? Groups { get; init; }

    [JsonPropertyName("fields")]
    public List<ToolFieldDto> Fields { get; init; } = [];
}
