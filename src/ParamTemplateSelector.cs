/*
 * Picks the WPF DataTemplate for each parameter row from its kind. Text rows are split by the
 * single-line flag and table rows by column count. Before choosing, the selector lets the geometry
 * tooltip helper, and for tables the spreadsheet helper, enhance the row's container. Items that
 * are not ParamItem, or whose kind matches no case, fall back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio
{
    /// <summary>按 ParamItem.Kind 选 DataTemplate。</summary>
    public sealed class ParamTemplateSelector : DataTemplateSelector
    {
        public DataTemplate? NumberTemplate { get; set; }
        public DataTemplate? BoolTemplate { get; set; }
        public DataTemplate? ChoiceTemplate { get; set; }
        public DataTemplate? TextTemplate { get; set; }
        public DataTemplate? LineTemplate { get; set; }
        public DataTemplate? ActionTemplate { get; set; }
        public DataTemplate? Table1Template { get; set; }
        public DataTemplate? Table2Template { get; set; }
        public DataTemplate? Table3Template { get; set; }
        // 结构化字段：列表/映射共用列表模板，条目单独一个模板
        public DataTemplate? ListTemplate { get; set; }
        public DataTemplate? ElementTemplate { get; set; }

        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // Non-ParamItem items return here, so their containers get neither enhancement.
            if (item is not ParamItem p) return base.SelectTemplate(item, container);
            // 给参数行补几何悬浮提示
            ParamGeometryTooltipCard.EnhanceParamContainer(container);
            // 表格走专用编辑器
            if (p.Kind == ParamKind.Table) SmartSpreadsheetGrid.EnhanceTableContainer(container);
            // A table with Columns 2 gets Table2Template, while any count other than 1 or 2 (for
            // example 0 or 5) gets Table3Template. A template property left unset makes this
            // return null.
            return p.Kind switch
            {
                ParamKind.Number => NumberTemplate,
                ParamKind.Bool => BoolTemplate,
                ParamKind.Choice => ChoiceTemplate,
                ParamKind.Text => p.SingleLine ? LineTemplate : TextTemplate,
                ParamKind.Action => ActionTemplate,
                ParamKind.Table => p.Columns == 1 ? Table1Template : p.Columns == 2 ? Table2Template : Table3Template,
                ParamKind.List or ParamKind.Map => ListTemplate,
                ParamKind.Element => ElementTemplate,
                _ => base.SelectTemplate(item, container),
            };
        }
    }
}
