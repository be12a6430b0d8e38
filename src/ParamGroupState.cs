using System.Collections.Generic;

namespace HydroStudio
{
    /// <summary>
    /// 参数面板分组"折叠/展开"状态（全 app 共享，跨 tab 切换与重载后保留）。
    /// 记录被折叠的分组名；未记录者为展开态。
    /// </summary>
    public static class ParamGroupState
    {
        /// <summary>
        /// Plain HashSet with the default comparer, so group names match case-sensitively.
        /// </summary>
        public static readonly HashSet<string> Collapsed = new();
    }
}
