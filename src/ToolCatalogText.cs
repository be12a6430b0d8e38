/*
 * Translates tool-catalog interface text into English or Japanese from a JSON table with "en" and
 * "ja" objects, returned by Native.ToolCatalogL10n and loaded once on first use. Every public
 * helper builds a key of a fixed shape, such as tool+":title" or tool+"."+field+"="+value, and
 * calls Lookup. Lookup returns the caller's Chinese text whenever no translation applies.
 */
#nullable enable
using System.Text.Json;

namespace HydroStudio;

/// <summary>
/// 工具庫的介面文案翻譯：依鍵查英文或日文譯名。
/// 規則（與 UiI18n 一致）：中文介面顯示原名；找不到譯名就顯示原名，絕不顯示空白。
/// </summary>
internal static class ToolCatalogText
{
    private static Dictionary<string,(string En,string Ja)>? _map;
    private static readonly object Gate=new();

    private static Dictionary<string,(string En,string Ja)> Map
    {
        get
        {
            if(_map!=null)return _map;
            // The null check outside the lock skips locking after the first load. The ??= inside
            // the lock keeps two first callers from both running Load.
            lock(Gate)return _map??=Load();
        }
    }

    private static Dictionary<string,(string En,string Ja)> Load()
    {
        var m=new Dictionary<string,(string,string)>(StringComparer.Ordinal);
        try
        {
            using var doc=JsonDocument.Parse(Native.ToolCatalogL10n());
            var root=doc.RootElement;
            // Without an "en" object the map stays empty, and the Japanese entries are skipped
            // too.
            if(!root.TryGetProperty("en",out var en)||en.ValueKind!=JsonValueKind.Object)return m;
            _=root.TryGetProperty("ja",out var ja);
            foreach(var p in en.EnumerateObject())
            {
                var jaVal=ja.ValueKind==JsonValueKind.Object
                    &&ja.TryGetProperty(p.Name,out var jv)&&jv.ValueKind==JsonValueKind.String
                    ? jv.GetString()??"" : "";
                m[p.Name]=(p.Value.GetString()??"", jaVal);
            }
            // 只有日文有而英文沒有的鍵：補進來，至少不顯示中文。
            if(ja.ValueKind==JsonValueKind.Object)
                foreach(var p in ja.EnumerateObject())
                    if(!m.ContainsKey(p.Name))m[p.Name]=("", p.Value.GetString()??"");
        }
        // 資料取不到時退回原名。
        catch{/* 原名已由呼叫端以 zh 傳入 */}
        // When parsing fails the map may be empty or partly filled, and Lookup then falls back to
        // zh for missing keys.
        return m;
    }

    private static string Lookup(string key,string zh)
    {
        // Chinese UI, an empty zh, an absent key or an empty translation all return zh unchanged,
        // so the result is never blank unless zh is blank.
        if(UiI18n.IsZh||string.IsNullOrEmpty(zh))return zh;
        if(!Map.TryGetValue(key,out var v))return zh;
        var t=UiI18n.IsEn ? v.En : v.Ja;
        return string.IsNullOrEmpty(t) ? zh : t;
    }

    /// <summary>對照表是否收錄此鍵。</summary>
    internal static bool Has(string key)=>Map.ContainsKey(key);

    /// <summary>對照表收錄條數（自檢用）。</summary>
    internal static int Count=>Map.Count;

    /// <summary>
    /// Category keys are built from the Chinese text itself, for example "cat:"+zh, rather than
    /// from a tool id.
    /// </summary>
    public static string Category(string zh)=>Lookup("cat:"+zh,zh);
    public static string Title(string tool,string zh)=>Lookup(tool+":title",zh);
    public static string Summary(string tool,string zh)=>Lookup(tool+":summary",zh);
    /// <summary>工具的「本次依據」文字。</summary>
    public static string Basis(string tool,string zh)=>Lookup(tool+":basis",zh);
    public static string FieldLabel(string tool,string field,string zh)=>Lookup(tool+"."+field+":label",zh);
    public static string FieldHelp(string tool,string field,string zh)=>Lookup(tool+"."+field+":help",zh);
    public static string FieldUnit(string tool,string field,string zh)=>Lookup(tool+"."+field+":unit",zh);

    /// <summary>
    /// 選項項目（下拉清單的各個值）。
    /// </summary>
    public static string Choice(string tool,string field,string value,string zh)
        =>Lookup(tool+"."+field+"="+value,zh);

    /// <summary>
    /// 欄位群組標題。
    /// </summary>
    public static string Group(string key,string zh)=>Lookup("group:"+key,zh);
}
