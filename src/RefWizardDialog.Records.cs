/*
 * Records for the wizard: towns with fault and location names in original, shown, English and
 * Japanese lists; nearby rain stations; and regional reference rows. Town maps location names
 * between these lists by position, so each list must stay in the same order as Li.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace HydroStudio
{
  internal sealed partial class RefWizardDialog : Window
  {
    internal sealed partial record Town(string Name, List<string> Faults, List<string> Li, bool LiRequired, string Table)
    {
      public string NameShown { get; init; } = Name;
      public List<string> FaultsShown { get; init; } = Faults;
      public List<string> LiShown { get; init; } = Li;
      public List<string> LiEn { get; init; } = Li;
      public List<string> LiJa { get; init; } = Li;

      /// <summary>その言語での地点名(訳が無ければ原文)。</summary>
      public string LiFor(string lang, string original)
      {
        var i = Li.IndexOf(original);

        // The index found in Li picks the entry from LiEn or LiJa, so those lists must be parallel
        // to Li.
        if (i < 0 || (lang != "en" && lang != "ja")) return original;

        var names = lang == "en" ? LiEn : LiJa;

        // A missing or empty translation falls back to the original name.
        if (i >= names.Count || names[i].Length == 0) return original;

        var translated = names[i];

        // 異なる地点の訳が重なる場合は原文に戻す。
        return names.Where((x, k) => k != i && string.Equals(x, translated, StringComparison.OrdinalIgnoreCase)).Any()
          ? original
          : translated;
      }

      public List<string> FaultsEn { get; init; } = Faults;
      public List<string> FaultsJa { get; init; } = Faults;

      public override string ToString() => NameShown;

      /// <summary>示している地点名を原文の地点名に戻す(見つからなければ入力をそのまま返す)。</summary>
      public string LiOriginal(string typed)
      {
        var t = typed.Trim();

        // The trimmed text is first matched case-insensitively against the shown names, and that
        // index is mapped back into Li.
        var i = LiShown.FindIndex(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase));
        if (i >= 0 && i < Li.Count) return Li[i];

        // Next it tries an exact, case-sensitive match in Li itself, and otherwise returns the
        // trimmed text.
        i = Li.FindIndex(x => string.Equals(x, t, StringComparison.Ordinal));

        return i >= 0 ? Li[i] : t;
      }
    }

    internal sealed record RainNear(string Id, string Name, string SourceName, double PMm, bool Qualified, double DistanceM, string Period, int? NYears, string Qa, bool? Ge15)
    {
      public string NameShown { get; init; } = Name;
      public string Tip { get; init; }
    }

    internal sealed record RmRow(string Id, string Region, string Place, double Value, double? Value2005, string Page)
    {
      public string RegionShown { get; init; } = Region;
      public string PlaceShown { get; init; } = Place;

      public string PageShown { get; init; } = Page;

      // 照合用の名(地域+地点を Normalize したもの)。
      public string SearchKey { get; init; } = RefNames.Normalize(Region + Place);

      public string Tip { get; init; }

      // 地域帳の英語/日本語の名。
      public string RegionEn { get; init; } = Region;
      public string PlaceEn { get; init; } = Place;
      public string RegionJa { get; init; } = Region;
      public string PlaceJa { get; init; } = Place;

      public string Label =>
        RefWizardText.RmRowLabel(
          RegionShown,
          PlaceShown,
          Value.ToString("#,0", CultureInfo.InvariantCulture),
          Value2005 is double v05 && Math.Abs(v05 - Value) > 1e-9
            ? v05.ToString("#,0", CultureInfo.InvariantCulture)
            : null,
          PageShown);

      public override string ToString() => Label;
    }
  }
}
