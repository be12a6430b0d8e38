using System.Text.Json;

namespace HydroStudio
{
    /// <summary>
    /// 一条参数的原始信息：字段组、字段名、当前值、来源文件、该行在 JSON 中的原始节点。
    /// </summary>
    public sealed record ParamRowInfo(string Group, string Name, string Value, string Source, JsonElement Raw);
}
