/*
 * Holds immutable pinned-scenario snapshots that carry governing check results, quantities, costs
 * in three currencies and lifecycle carbon, with display text routed through ScenarioPinText and
 * ScenarioMetricText, plus a candidate-parameter class.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace HydroStudio
{
    public sealed record PinnedScenarioSnapshot(
        string SlotLabel, string CustomName, DateTime PinnedAt,
        string GoverningMetricName, double GoverningSafetyFactor, double GoverningUtilizationRatio,
        int OkCheckCount, int NgCheckCount,
        double ConcreteM3, double RebarTon, double EarthworkM3,
        double CostTwd, double CostUsd, double CostJpy,
        double LifecycleCarbonTonCo2e)
    {
        public string DisplaySlotLabel => ScenarioPinText.Slot(SlotLabel);
        public string DisplayName => ScenarioPinText.Name(CustomName);
        public string DisplayMetricName => ScenarioMetricText.Display(GoverningMetricName);

        /// <summary>
        /// Returns 0 when the baseline carbon is at most 1e-6, which avoids dividing by near zero;
        /// e.g. baseline 200, this 150 gives (200−150)/200×100 = 25, and a higher value gives a
        /// negative percent.
        /// </summary>
        public double CarbonReductionPercentVs(PinnedScenarioSnapshot baseline)
            => baseline.LifecycleCarbonTonCo2e <= 1e-6
                ? 0
                : (baseline.LifecycleCarbonTonCo2e - LifecycleCarbonTonCo2e) / baseline.LifecycleCarbonTonCo2e * 100.0;
    }

    public sealed class TornadoCandidateParam
    {
        public string ModuleCategory { get; init; } = "";
        public string Path { get; init; } = "";
        public string Label { get; init; } = "";
        public string Unit { get; init; } = "";
        public double BaseValue { get; init; }
        /// <summary>
        /// Only settable property; starts true, so a new candidate counts as selected.
        /// </summary>
        public bool IsSelected { get; set; } = true;
    }
}
