using System.Collections.Generic;

namespace HydroStudio;

/// <summary>
/// The core's answer to a tool export: the draft TOML (null when none came back), the tool outputs
/// it left out, and a localized refusal message when the core refused.
/// </summary>
internal sealed record NativeToolExportResult(string? Toml, IReadOnlyList<string> Omitted, string? Error);
