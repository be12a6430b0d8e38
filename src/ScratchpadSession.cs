/*
 * Holds one scratch pad session's state (its id, folder, scratch.toml path, title, entry source,
 * ISO timestamps and tracked relative draft paths) as settable properties that all start non-null.
 */
using System.Collections.Generic;

namespace HydroStudio
{
    /// <summary>
    /// 灵感草稿会话（文件夹 + scratch.toml）。
    /// </summary>
    public sealed partial class ScratchpadSession
    {
        public string PadId { get; set; } = "";
        public string PadDirectory { get; set; } = "";
        public string ScratchTomlPath { get; set; } = "";
        /// <summary>
        /// Starts from ScratchpadManagerText.DefaultTitle, so an unnamed pad still has a title.
        /// </summary>
        public string Title { get; set; } = ScratchpadManagerText.DefaultTitle;
        public string EntrySource { get; set; } = "card";
        /// <summary>创建时间 ISO 字符串。</summary>
        public string CreatedAtIso { get; set; } = "";
        /// <summary>最近更新时间 ISO 字符串。</summary>
        public string UpdatedAtIso { get; set; } = "";
        /// <summary>登记的草稿相对路径（如 scripts/foo.py）。</summary>
        public List<string> TrackedExternalFiles { get; set; } = new();
    }
}
