/*
 * Supplies localized feedback text for numeric input fields: entry prompts, unit and expression
 * conversion notices, slope-ratio and unit-mismatch errors, and expression parse errors. Every
 * member passes its Chinese, English and Japanese variants through P to UiI18n.Pick.
 * Expression-bodied properties rebuild their strings on each access, so nothing is cached between
 * calls. Methods such as ConvertedNotice, UnknownUnit and SyntaxError splice caller-supplied
 * fragments verbatim into the text, so the caller controls their exact wording and spacing;
 * ConvertedNotice, for instance, appends targetSuffix straight after value with no separator.
 */
namespace HydroStudio;

/// <summary>
/// Zh/En/Ja text for engineering-input feedback: status strings (unit/expression conversion
/// notices, slope-ratio and field-validation messages) and input-parser error messages.
/// </summary>
internal static class EngineeringInputText
{
    /// <summary>
    /// All three arguments are built before Pick runs, so every interpolation or concatenation in a
    /// member is evaluated even though only one result is used.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // Status strings and validation messages.
    public static string EnterNumber => P("請輸入數值。", "Enter a value.", "数値を入力してください。");
    /// <summary>
    /// Differs from EnterNumber only in also naming an expression as acceptable input.
    /// </summary>
    public static string EnterNumberOrExpression => P("請輸入有效數值或算式。", "Enter a valid number or expression.", "有効な数値または計算式を入力してください。");

    // Parser error messages.
    public static string AmbiguousComma => P("逗號只能作千分位（每組 3 位，如 1,234.5），且不可接在小數點之後；「1.234,567」無法判斷是 1.234567 還是 1234.567。", "Commas are allowed only as thousands separators (groups of three, e.g. 1,234.5) and never after a decimal point; \"1.234,567\" is ambiguous (1.234567 or 1234.567).", "カンマは 3 桁区切りとしてのみ使用でき（例：1,234.5）、小数点の後には使えません。「1.234,567」は 1.234567 か 1234.567 か判別できません。");
    public static string EnterIntegerInRange => P("請輸入範圍內的整數。", "Enter an integer within the allowed range.", "範囲内の整数を入力してください。");
    /// <summary>
    /// Covers expression results that are not finite doubles, such as infinity or NaN.
    /// </summary>
    public static string ResultNotFinite => P("算式結果超出有限數值範圍。", "The result of the expression is outside the finite number range.", "計算式の結果が有限の数値範囲を超えています。");
    /// <summary>
    /// Unlike EnterIntegerInRange, which speaks only of typed input, this text also covers an
    /// expression whose evaluated result falls outside the range.
    /// </summary>
    public static string IntegerResultOutOfRange => P("請輸入或計算出範圍內的整數。", "Enter an integer within the allowed range, or an expression that evaluates to one.", "範囲内の整数、または範囲内の整数になる計算式を入力してください。");
    /// <summary>
    /// The English text starts with a space, while Chinese and Japanese open with a full-width
    /// bracket and no space, so the suffix reads correctly when appended directly after a value.
    /// </summary>
    public static string HorizontalRatioSuffix => P("（水平坡比 1:z）", " (horizontal ratio 1:z)", "（法勾配 1:z）");

    // Lossless-conversion notice.
    public static string ConvertedNotice(string source, string value, string targetSuffix)
        => P($"已由 {source} 自動換算為 {value}{targetSuffix}", $"Converted {source} to {value}{targetSuffix}", $"{source} を {value}{targetSuffix} に自動換算しました");

    // Slope-ratio messages.
    public static string SlopeRunZero => P("坡比水平距離不可為零（例如請輸入 1:1.5 或 1:20）。", "The horizontal run of a slope ratio cannot be zero (e.g. enter 1:1.5 or 1:20).", "勾配の水平距離は 0 にできません（例：1:1.5 または 1:20 と入力）。");
    public static string SideSlopeRiseZero => P("邊坡比垂直高不可為零（例如請輸入 1:1.5）。", "The vertical rise of a side-slope ratio cannot be zero (e.g. enter 1:1.5).", "法勾配の鉛直高さは 0 にできません（例：1:1.5 と入力）。");
    /// <summary>
    /// Uses the G format, so a ratio prints as compactly as possible: vRise 1 and hRun 1.5 give
    /// "1:1.5", and 20 prints "20", not "20.00". target is quoted as passed.
    /// </summary>
    public static string SlopeRatioNotApplicable(double vRise, double hRun, string target)
        => P($"坡比「{vRise:G}:{hRun:G}」僅適用於坡度（m/m）、邊坡比（1:z）或坡角（°）欄位，無法套用至「{target}」。", $"The slope ratio “{vRise:G}:{hRun:G}” only applies to slope (m/m), side-slope ratio (1:z) or slope angle (°) fields; it cannot be applied to “{target}”.", $"勾配「{vRise:G}:{hRun:G}」は勾配（m/m）、法勾配（1:z）、傾斜角（°）の欄にのみ使用でき、「{target}」には適用できません。");

    // Unit and conversion messages.
    public static string UnknownUnit(string suffix)
        => P($"不支援的單位或未知符號「{suffix}」；支援算式（如 32.5 - 1.8）、坡比（如 1:1.5）及單位（如 1.8tf/m3、2.5kgf/cm2、45cm、5%）。", $"Unsupported unit or unknown symbol “{suffix}”. Supported: expressions (e.g. 32.5 - 1.8), slope ratios (e.g. 1:1.5) and units (e.g. 1.8tf/m3, 2.5kgf/cm2, 45cm, 5%).", $"未対応の単位または不明な記号「{suffix}」です。計算式（例：32.5 - 1.8）、勾配（例：1:1.5）、単位（例：1.8tf/m3、2.5kgf/cm2、45cm、5%）を使用できます。");
    /// <summary>
    /// A zero percentage has no 1:z form because z is the reciprocal of the slope and would be
    /// infinite. SlopeZeroToRatio below covers the same case for m/m input.
    /// </summary>
    public static string SidePercentZero => P("邊坡坡度百分比不可為 0%，無法換算為水平坡比 1:z。", "A side-slope percentage cannot be 0%; it cannot be converted to a horizontal ratio 1:z.", "法面勾配の百分率は 0% にできません。法勾配 1:z に換算できません。");
    public static string PercentNotApplicable(string suffix, string target)
        => P($"百分比「{suffix}」無法直接套用至單位為「{target}」的欄位。", $"The percentage “{suffix}” cannot be applied directly to a field in “{target}”.", $"百分率「{suffix}」は単位が「{target}」の欄に直接適用できません。");
    public static string SlopeZeroToRatio => P("坡度不可為 0 m/m，無法換算為水平坡比 1:z。", "The slope cannot be 0 m/m; it cannot be converted to a horizontal ratio 1:z.", "勾配は 0 m/m にできません。法勾配 1:z に換算できません。");
    public static string DimensionlessField(string suffix)
        => P("此欄位為無因次參數，無法套用物理單位「" + suffix + "」。", "This field is dimensionless; the physical unit “" + suffix + "” cannot be applied.", "この欄は無次元のパラメータのため、物理単位「" + suffix + "」は使用できません。");
    /// <summary>
    /// UnitNotConvertible and UnitDimensionMismatch take the same pair of arguments and differ only
    /// in wording; the second names the dimension clash explicitly.
    /// </summary>
    public static string UnitNotConvertible(string suffix, string target)
        => P($"單位「{suffix}」無法換算至欄位單位「{target}」。", $"The unit “{suffix}” cannot be converted to the field unit “{target}”.", $"単位「{suffix}」を欄の単位「{target}」に換算できません。");
    public static string UnitDimensionMismatch(string suffix, string target)
        => P($"單位維度不符：「{suffix}」無法換算為欄位單位「{target}」。", $"Unit dimension mismatch: “{suffix}” cannot be converted to the field unit “{target}”.", $"単位の次元が一致しません：「{suffix}」を欄の単位「{target}」に換算できません。");

    // Expression parse-error messages.
    public static string SyntaxError(string rest)
        => P("算式在「" + rest + "」處語法無法辨識，請輸入有效數字、坡比（如 1:1.5）或四則算式（如 32.5 - 1.8）。", "Unrecognized syntax at “" + rest + "”. Enter a valid number, a slope ratio (e.g. 1:1.5) or an arithmetic expression (e.g. 32.5 - 1.8).", "「" + rest + "」の位置で構文を認識できません。有効な数値、勾配（例：1:1.5）、四則演算式（例：32.5 - 1.8）を入力してください。");
    /// <summary>
    /// SyntaxError above inserts rest exactly as given, with no trimming or escaping, between
    /// quotation brackets.
    /// </summary>
    public static string DivideByZero => P("算式除以零，請檢查分母。", "Division by zero in the expression; check the denominator.", "計算式でゼロ除算が発生しました。分母を確認してください。");
    public static string Incomplete => P("算式尚未輸入完整。", "The expression is incomplete.", "計算式が完結していません。");
    public static string MissingCloseParen => P("算式缺少右括號「)」。", "The expression is missing a closing parenthesis “)”.", "計算式に閉じ括弧「)」がありません。");
    public static string EnterValidNumber => P("請輸入有效數字或算式（例如 12.5、32.5 - 1.8、45cm）。", "Enter a valid number or expression (e.g. 12.5, 32.5 - 1.8, 45cm).", "有効な数値または計算式を入力してください（例：12.5、32.5 - 1.8、45cm）。");
    /// <summary>
    /// text is concatenated as given; a null argument yields empty quotes, because string
    /// concatenation treats null as empty.
    /// </summary>
    public static string CannotParseNumber(string text) => P("無法解析數值「" + text + "」。", "Cannot parse the number “" + text + "”.", "数値「" + text + "」を解析できません。");
    /// <summary>
    /// Gives the slope form a dedicated hint with two valid examples when nothing usable follows
    /// the colon.
    /// </summary>
    public static string SlopeColonNeedsNumber => P("坡比冒號「:」後方請輸入有效數值（例如 1:1.5 或 1:20）。", "Enter a valid number after the colon “:” of the slope ratio (e.g. 1:1.5 or 1:20).", "勾配のコロン「:」の後に有効な数値を入力してください（例：1:1.5 または 1:20）。");
}
