/*
 * Summarizes sniffed vector data in a record: its geometry kind, feature count, whether
 * coordinates are WGS84 geographic, and sample polygon and point vertices.
 */
using System.Collections.Generic;

namespace HydroStudio
{
    /// <summary>向量数据嗅探摘要（GeoJSON 根类型、要素个数、坐标系及样本几何）。</summary>
    public sealed record VectorSniffInfo(string GeometryKind, int FeatureCount, bool IsGeographicWgs84, List<double[]> SamplePolygon, List<double[]> SamplePoints)
    {
        /// <summary>
        /// Each explicit property replaces the one the record would generate and takes its
        /// constructor argument through the initializer.
        /// </summary>
        public string GeometryKind { get; init; } = GeometryKind;
        public int FeatureCount { get; init; } = FeatureCount;
        public bool IsGeographicWgs84 { get; init; } = IsGeographicWgs84;
        /// <summary>外边界前少量顶点 [经度, 纬度]。</summary>
        public List<double[]> SamplePolygon { get; init; } = SamplePolygon;
        /// <summary>若首要素为 Point，前少量 [经度, 纬度]。</summary>
        public List<double[]> SamplePoints { get; init; } = SamplePoints;
    }
}
