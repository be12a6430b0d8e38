/*
 * Defines the response shell that every engine entry point shares. It holds the ok flag and the
 * error text, plus an optional error code, the key of the field at fault and a cancellation flag.
 * FormatError folds these into one message for display.
 */
using System;
using System.Text.Json.Serialization;

namespace HydroStudio.Contracts;

/// <summary>
/// 每支引擎入口回應共用的殼：ok / error，另帶錯誤代碼、出錯欄位與取消旗標。
/// </summary>
internal class FfiResponseBase
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }

    /// <summary>結構化錯誤代碼；舊引擎可能不給（null）。</summary>
    [JsonPropertyName("error_code")] public string? ErrorCode { get; init; }

    /// <summary>出錯欄位鍵——可空。</summary>
    [JsonPropertyName("error_field")] public string? ErrorField { get; init; }

    /// <summary>執行被取消時為 true。</summary>
    [JsonPropertyName("cancelled")] public bool Cancelled { get; init; }

    /// <summary>
    /// 這個回應的錯誤說明——沒有錯誤文字就改用呼叫端給的退路字；有出錯欄位時前置標出。
    /// </summary>
    public string FormatError(string fallback = "")
    {
        string fb = string.IsNullOrEmpty(fallback) ? UiI18n.Pick("計算核心未回傳錯誤說明", "Calculation core returned no error details.", "計算コアからエラー詳細が返されませんでした。") : fallback;
        string msg = string.IsNullOrWhiteSpace(Error) ? fb : Error;
        // The field key is added in front only when the message does not already contain it,
        // compared ordinally. Error "depth must be positive" with ErrorField "depth" stays as it
        // is. Error "must be positive" becomes "[Field: depth] must be positive" in English.
        if (!string.IsNullOrWhiteSpace(ErrorField) && !msg.Contains(ErrorField, StringComparison.Ordinal))
        {
            return UiI18n.Pick("[欄位：" + ErrorField + "] " + msg, "[Field: " + ErrorField + "] " + msg, "[項目：" + ErrorField + "] " + msg);
        }
        return msg;
    }
}
