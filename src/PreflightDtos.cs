using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace HydroStudio;

/// <summary>算前雷達的一則診斷（本地體檢或核心 preflight_check 回傳）。</summary>
public sealed class PreflightDiagDto
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    /// <summary>"error" 攔截試算，其餘僅提醒。</summary>
    [JsonPropertyName("severity")] public string Severity { get; set; } = "warning";
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("element_path")] public string ElementPath { get; set; } = "";
    /// <summary>定位時開啟的頁面：param / map / section。</summary>
    [JsonPropertyName("target_view")] public string TargetView { get; set; } = "param";
    [JsonPropertyName("quick_fix")] public string? QuickFix { get; set; }
    /// <summary>單點位置 [x, y]。</summary>
    [JsonPropertyName("point")] public double[]? Point { get; set; }
    /// <summary>範圍 [minX, minY, maxX, maxY]。</summary>
    [JsonPropertyName("bbox")] public double[]? Bbox { get; set; }

    [JsonIgnore] public bool IsError => Severity == "error";
    [JsonIgnore] public string DisplayTitle => Title.Length > 0 ? Title : Code;
    [JsonIgnore] public string DisplayMessage => Message;
}

/// <summary>預估計算規模（二維淹水格數、滲流有限元素數與耗時等級）。</summary>
public sealed class PreflightWorkloadDto
{
    [JsonPropertyName("has_flood2d")] public bool HasFlood2d { get; set; }
    [JsonPropertyName("flood2d_dx_m")] public double Flood2dDxM { get; set; }
    [JsonPropertyName("flood2d_cells")] public int Flood2dCells { get; set; }
    [JsonPropertyName("flood2d_dt_min_s")] public double Flood2dDtMinS { get; set; }
    [JsonPropertyName("has_seepage_fem")] public bool HasSeepageFem { get; set; }
    [JsonPropertyName("seepage_fem_elements")] public int SeepageFemElements { get; set; }
    /// <summary>instant / fast / moderate / heavy。</summary>
    [JsonPropertyName("cost_tier")] public string CostTier { get; set; } = "instant";
    [JsonPropertyName("summary_text")] public string SummaryText { get; set; } = "";
}

/// <summary>核心 preflight_check 回應：ok + 診斷 + 計算規模。</summary>
public sealed class PreflightEnvelopeDto
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("diagnostics")] public List<PreflightDiagDto>? Diagnostics { get; set; }
    [JsonPropertyName("workload")] public PreflightWorkloadDto? Workload { get; set; }
}
