/*
 * Wraps the native engine calls, each of which returns a JSON string, and turns the replies into
 * contract envelopes. Each deserializing method substitutes an ok=false envelope with its own
 * message when deserialization yields null, which happens only for a JSON null literal. Malformed
 * JSON throws out of these methods, except TryReadProgress and ExtractError. RunTool keeps the
 * tool output as raw JSON. The two Doc methods also return the parsed JsonDocument, which the
 * caller must dispose.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace HydroStudio.Services;

/// <summary>
/// 引擎原生呼叫的薄包裝：把回傳的 JSON 反序列化成合約物件。
/// </summary>
internal static class EngineService
{
    /// <summary>
    /// Matching is case-sensitive, so reply keys must match the JsonPropertyName spellings exactly,
    /// such as "error_code". A key in another case is ignored and leaves the property at its
    /// default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    public static string GetVersion() => Native.Version();

    public static Contracts.ToolListEnvelope GetTools()
    {
        return JsonSerializer.Deserialize<Contracts.ToolListEnvelope>(Native.ToolList(), JsonOpts)
            ?? new Contracts.ToolListEnvelope { Ok = false, Error = EngineServiceText.ToolListEmpty };
    }

    /// <summary>
    /// output 保持原始 JSON，只在成功且有此欄時取出。
    /// </summary>
    public static (Contracts.ToolRunEnvelope Envelope, JsonElement? Output) RunTool(string name, string inputJson)
    {
        // Parsing once lets the envelope and the raw output be read from the same document.
        using var doc = JsonDocument.Parse(Native.ToolRun(name, inputJson));
        var root = doc.RootElement;
        var env = JsonSerializer.Deserialize<Contracts.ToolRunEnvelope>(root, JsonOpts)
            ?? new Contracts.ToolRunEnvelope { Ok = false, Error = EngineServiceText.ToolRunEmpty };
        // Clone copies the output out of the document, which the using declaration disposes when
        // the method returns. The output is null when ok is false or the reply has no output key.
        JsonElement? output = env.Ok && root.TryGetProperty("output", out var o) ? o.Clone() : null;
        return (env, output);
    }

    /// <summary>
    /// 由指令碼推導參數面板 schema。<paramref name="extraPaths"/> 有內容時序列化成 JSON 一併帶給引擎。
    /// </summary>
    public static Contracts.ParamSchemaEnvelope GetParamSchema(string toml, IReadOnlyCollection<string>? extraPaths = null)
    {
        // A non-empty collection is sent as a JSON array string, for example ["a","b"]. A null or
        // empty collection sends null.
        string? extra = extraPaths is { Count: > 0 } ? JsonSerializer.Serialize(extraPaths) : null;
        return JsonSerializer.Deserialize<Contracts.ParamSchemaEnvelope>(Native.ParamSchema(toml, extra), JsonOpts)
            ?? new Contracts.ParamSchemaEnvelope { Ok = false, Error = EngineServiceText.ParamSchemaEmpty };
    }

    /// <summary>
    /// 同 <see cref="GetParamSchema"/>，另回原始 <see cref="JsonDocument"/> 供照引擎原順序讀取；由呼叫端釋放。
    /// </summary>
    public static (Contracts.ParamSchemaEnvelope Envelope, JsonDocument Doc) GetParamSchemaDoc(
        string toml, IReadOnlyCollection<string>? extraPaths = null)
    {
        string? extra = extraPaths is { Count: > 0 } ? JsonSerializer.Serialize(extraPaths) : null;
        // Not wrapped in using, because ownership passes to the caller with the tuple.
        var doc = JsonDocument.Parse(Native.ParamSchema(toml, extra));
        var env = JsonSerializer.Deserialize<Contracts.ParamSchemaEnvelope>(
                doc.RootElement, JsonOpts)
            ?? new Contracts.ParamSchemaEnvelope { Ok = false, Error = EngineServiceText.ParamSchemaEmpty };
        return (env, doc);
    }

    /// <summary>
    /// 交給引擎改寫指令碼；<paramref name="baseDir"/> 是指令碼所在資料夾。
    /// </summary>
    public static Contracts.TomlEditEnvelope EditToml(string toml, string opsJson, string baseDir)
    {
        return JsonSerializer.Deserialize<Contracts.TomlEditEnvelope>(Native.TomlEdit(toml, opsJson, baseDir), JsonOpts)
            ?? new Contracts.TomlEditEnvelope { Ok = false, Error = EngineServiceText.TomlEditEmpty };
    }

    /// <summary>
    /// 由引擎檢核專案；<paramref name="scope"/> 限定檢核範圍，空字串為全部。
    /// </summary>
    public static Contracts.CheckProjectEnvelope CheckProject(string toml, string baseDir, string scope = "")
    {
        return JsonSerializer.Deserialize<Contracts.CheckProjectEnvelope>(Native.CheckProject(toml, baseDir, scope), JsonOpts)
            ?? new Contracts.CheckProjectEnvelope { Ok = false, Error = EngineServiceText.CheckProjectEmpty };
    }

    /// <summary>
    /// 向引擎取得陣列 <paramref name="arrayPath"/> 的新元素描述，並回原始文件；由呼叫端釋放。
    /// </summary>
    public static (Contracts.NewElementEnvelope Envelope, JsonDocument Doc) GetNewElementDoc(string toml, string arrayPath)
    {
        // Same ownership rule as GetParamSchemaDoc: the caller disposes the returned document.
        var doc = JsonDocument.Parse(Native.NewElement(toml, arrayPath));
        var env = JsonSerializer.Deserialize<Contracts.NewElementEnvelope>(doc.RootElement, JsonOpts)
            ?? new Contracts.NewElementEnvelope { Ok = false, Error = EngineServiceText.NewElementEmpty };
        return (env, doc);
    }

    /// <summary>
    /// 讀取執行中的進度；取不到、解析失敗或 ok=false 就回 null。
    /// </summary>
    public static Contracts.RunProgressDto? TryReadProgress(Native.RunControl? ctl)
    {
        // A missing control, any exception from Progress, an empty string, malformed JSON or an
        // ok=false reply all come back as null, so polling callers only need a null check.
        if (ctl is null)
        {
            return null;
        }

        string json;
        try
        {
            json = ctl.Progress();
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            var p = JsonSerializer.Deserialize<Contracts.RunProgressDto>(json, JsonOpts);
            // A reply that parses but says ok=false is dropped as well, so callers only ever see
            // usable progress.
            return p is { Ok: true } ? p : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 把回應讀成共用的錯誤殼；JSON 對不上時以例外訊息當錯誤，不讓錯誤彙報本身炸掉。
    /// </summary>
    public static Contracts.FfiResponseBase ExtractError(JsonElement root)
    {
        // Only JsonException is caught. A JSON null root gets the generic invalid-response text. A
        // shape mismatch, such as a string where ok expects a boolean, returns the exception
        // message as the error.
        try
        {
            return JsonSerializer.Deserialize<Contracts.FfiResponseBase>(root, JsonOpts)
                ?? new Contracts.FfiResponseBase { Ok = false, Error = EngineServiceText.CoreResponseInvalid };
        }
        catch (JsonException ex)
        {
            return new Contracts.FfiResponseBase { Ok = false, Error = ex.Message };
        }
    }
}
