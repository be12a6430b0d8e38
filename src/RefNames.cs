/*
 * Chooses localized reference names from JSON objects by reading sibling keys that add "_en",
 * "_ja", "_pinyin" or "_en_source" to a base key, and falls back to the base (Chinese) field. S
 * and List read string and string-array fields and return empty values for anything malformed.
 * Pick and PickList follow the interface language, while PickFor follows an explicit content
 * language. SearchKey builds a normalized key that Matches searches after normalizing the query
 * the same way. ContentLanguage guesses a text's language from its script ranges.
 */
#nullable enable
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;

namespace HydroStudio;
internal static class RefNames
{
    /// <summary>
    /// Returns "" when e is not an object, the key is absent or the value is not a string, so
    /// callers never receive null and only need to test Length.
    /// </summary>
    private static string S(JsonElement e,string k){return e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";}
    /// <summary>
    /// 回傳目前語言的參考名稱：英文介面取 _en、日文介面取 _ja；
    /// 該欄位缺漏或為空時退回原名（中文）。
    /// </summary>
    public static string Pick(JsonElement e,string key)
    {
        string zh=S(e,key);
        // An empty localized value counts as missing, so a present but blank "_en" or "_ja" still
        // yields the base name.
        if(UiI18n.IsEn){string en=S(e,key+"_en");if(en!=null&&en.Length>0)return en;}
        if(UiI18n.IsJa){string ja=S(e,key+"_ja");if(ja!=null&&ja.Length>0)return ja;}
        return zh;
    }
    /// <summary>
    /// 回傳目前語言的清單型參考名稱；只在目前語言的陣列筆數與中文陣列相符時才採用，
    /// 其中空白項目以中文項目補上，否則退回中文陣列。
    /// </summary>
    public static List<string> PickList(JsonElement e,string key)
    {
        // The suffix stays empty when neither English nor Japanese is active, and the base list is
        // returned unchanged.
        var zh=List(e,key);var suffix=UiI18n.IsEn?key+"_en":UiI18n.IsJa?key+"_ja":"";
        if(suffix.Length==0)return zh;
        var loc=List(e,suffix);
        // Items are matched by position, so the counts must agree. For example, zh ["a","b"] with
        // loc ["A",""] gives ["A","b"], while loc ["A"] has the wrong count and the whole zh list
        // is used.
        return loc.Count==zh.Count?zh.Select((o,i)=>loc[i].Length>0?loc[i]:o).ToList():zh;
    }
    /// <summary>
    /// 清單型欄位：JSON 陣列轉成字串清單，非字串項目為空字串；
    /// 欄位不存在或不是陣列時回傳空清單。
    /// </summary>
    public static List<string> List(JsonElement e,string key)
    {
        if(e.ValueKind!=JsonValueKind.Object||!e.TryGetProperty(key,out var a)||a.ValueKind!=JsonValueKind.Array)return new();
        // Non-string items become "" rather than being dropped, which keeps indices aligned with
        // the base list for PickList.
        return a.EnumerateArray().Select(v=>v.ValueKind==JsonValueKind.String?v.GetString()??"":"").ToList();
    }

    /// <summary>
    /// 把原名並列附註成完整提示字串（用於各編輯器控件的 ToolTip）；
    /// 語言為中文時回傳 null，表示不需要附註。
    /// </summary>
    /// <example>RefNames.Tip(("導流牆","Guide Wall"),("基樁","Foundation Pile"))</example>
    public static string? Tip(params (string Zh,string Display)[] pairs)
    {
        if(UiI18n.IsZh)return null;
        var seen=new HashSet<string>(StringComparer.Ordinal);var items=new List<string>();
        foreach(var(zh,raw)in pairs)
        {
            // Pairs whose display text is empty or equal to the original add nothing to the tip.
            // The HashSet drops repeated display texts and keeps first-seen order.
            if(raw.Length==0||string.Equals(zh,raw,StringComparison.Ordinal))continue;
            if(seen.Add(raw))items.Add(raw);
        }
        if(items.Count==0)return null;
        // This branch is reached for neither Chinese nor English. Items are joined with an
        // ideographic space, and the label comes from UiI18n.Pick with empty Chinese and English
        // text.
        if(!UiI18n.IsEn)return UiI18n.Pick("","","原文：")+string.Join("\u3000",items);
        return UiEnglishDisplay.OriginalsTip(items);
    }
    /// <summary>依英文名稱來源（_en_source）回傳說明；無來源時回傳空字串。</summary>
    public static string SourceNote(JsonElement e,string key)
    {
        // An unknown or missing "_en_source" value falls to the default arm and yields "".
        string src=S(e,key+"_en_source");
        string baseNote=src switch
        {
            "official"=>UiI18n.Pick("官方英文名","Official English name","公式の英語名"),
            "pinyin"=>UiI18n.Pick("漢語拼音（自動，已人工確認）","Hanyu Pinyin (automatic, manually checked)","漢語ピンイン（自動、人手で確認済み）"),
            "official+pinyin"=>UiI18n.Pick("官方英文名＋漢語拼音（自動，已人工確認）","Official English name + Hanyu Pinyin (automatic, manually checked)","公式の英語名＋漢語ピンイン（自動、人手で確認済み）"),
            _=>""
        };
        return baseNote;
    }
    /// <summary>
    /// 參考下拉的搜尋用鍵值：原名 + 官方英文 + 日文 + 拼音 + 各自的清單項目、
    /// 皆先行正規化（全半形、全小寫、臺/台等異體置換）。
    /// </summary>
    public static string SearchKey(JsonElement e,params string[] keys)
    {
        var sb=new StringBuilder();
        foreach(var key in keys)
        {
            foreach(var kind in new[]{"","_en","_ja","_pinyin"})
            {
                // Every variant of every key appends a \x01 terminator, even when the variant is
                // empty. Normalize strips spaces, so without it a query could match across the
                // join of two adjacent values.
                sb.Append(Normalize(S(e,key+kind))).Append('\x01');
                foreach(var v in List(e,key+kind))sb.Append(Normalize(v)).Append('\x01');
            }
        }
        return sb.ToString();
    }

    /// <summary>搜尋正規化：去除變音符號、轉小寫、略去空白與標點，常見日中異體（台/臺、恒/恆…）皆視等同。</summary>
    public static string Normalize(string? s)
    {
        if(string.IsNullOrEmpty(s))return "";
        var sb=new StringBuilder(s.Length);
        // FormD splits accented letters into a base letter plus combining marks, which the next
        // check drops, so "Tōkyō" becomes "tokyo".
        foreach(var ch in s.Normalize(NormalizationForm.FormD))
        {
            if(CharUnicodeInfo.GetUnicodeCategory(ch)==UnicodeCategory.NonSpacingMark)continue;
            var c=char.ToLowerInvariant(ch);
            // Dropping spaces and this punctuation lets "Tai-pei" and "taipei" normalize to the
            // same text.
            if(c is ' ' or '\'' or '-' or '.' or '_' or '·' or '‘' or '’' or '\u3000')continue;
            // Each variant character is folded to a single form, so '台' and '臺' in either the key
            // or the query compare equal.
            sb.Append(c switch
            {
                '台'=>'臺','恒'=>'恆','区'=>'區','県'=>'縣','湾'=>'灣','郷'=>'鄉','関'=>'關',
                '竜'=>'龍','亀'=>'龜','沢'=>'澤','浜'=>'濱','栄'=>'榮','桜'=>'櫻','渓'=>'溪','広'=>'廣','駅'=>'驛',
                _=>c
            });
        }
        return sb.ToString();
    }
    public static bool Matches(string searchKey,string query)
    {
        // Only the query is normalized here, so searchKey must already be normalized, as SearchKey
        // produces it. A blank query matches every entry.
        var q=Normalize(query.Trim());
        return q.Length==0||searchKey.Contains(q,StringComparison.Ordinal);
    }

    /// <summary>
    /// 偵測一段文字的寫作語言，回傳 "ja" 日文、"zh-TW" 繁體中文或 "en" 英文：
    /// 含平假名或片假名者為日文；否則含 CJK 漢字者為繁體中文；否則為英文。
    /// 文字為空時回傳目前介面語言。
    /// </summary>
    public static string ContentLanguage(string tomlText)
    {
        if(string.IsNullOrEmpty(tomlText))return UiI18n.CurrentLanguage;
        bool hasKanjiOrKana=false;
        foreach(var ch in tomlText)
        {
            int cp=(int)ch;
            // 0x3040–0x30FF covers hiragana and katakana, and the first such character returns
            // "ja" at once.
            if(cp>=0x3040&&cp<=0x30FF)return "ja";
            // Ideographs alone set the flag, so a text with kanji but no kana is reported as
            // "zh-TW".
            if(cp>=0x4E00&&cp<=0x9FFF)hasKanjiOrKana=true;
        }
        if(!hasKanjiOrKana)return "en";
        return "zh-TW";
    }

    /// <summary>JSON 樹版本：把所有文字節點串接起來再偵測。</summary>
    public static string ContentLanguage(System.Text.Json.Nodes.JsonNode? root)
    {
        // walk collects only string values, each followed by a newline. Property names, numbers
        // and booleans are ignored.
        if(root==null)return UiI18n.CurrentLanguage;
        var sb=new StringBuilder();
        static void walk(System.Text.Json.Nodes.JsonNode? n,StringBuilder a)
        {
            switch(n)
            {
                case System.Text.Json.Nodes.JsonObject o:
                    foreach(var kv in o)walk(kv.Value,a);break;
                case System.Text.Json.Nodes.JsonArray ar:
                    foreach(var v in ar)walk(v,a);break;
                case System.Text.Json.Nodes.JsonValue v:
                    if(v.TryGetValue<string>(out var s))a.Append(s).Append('\n');break;
            }
        }
        walk(root,sb);
        return ContentLanguage(sb.ToString());
    }

    /// <summary>
    /// 依指定語言（而非介面語言）挑選值；供計算書輸出依專案內容語言取值之用。
    /// </summary>
    public static string PickFor(string lang,string zh,string en,string ja)=>lang switch
    {
        "en"=>en,"ja"=>ja,_=>zh
    };
    /// <summary>依指定語言挑選欄位；參考值（_en/_ja）缺漏時退回主欄位。</summary>
    public static string PickFor(string lang,JsonElement e,string key)
    {
        string zh=S(e,key);
        // This matches Pick, but the language comes from the lang argument rather than the
        // interface, and any code other than "en" or "ja" returns the base field.
        if(lang=="en"){string en=S(e,key+"_en");if(en!=null&&en.Length>0)return en;}
        if(lang=="ja"){string ja=S(e,key+"_ja");if(ja!=null&&ja.Length>0)return ja;}
        return zh;
    }
}
