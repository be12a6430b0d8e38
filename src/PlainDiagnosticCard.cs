/*
 * An immutable, value-compared card holding a diagnostic's plain-language text, coaching notes and
 * targets, plus optional links to the check row, raw issue, coach advice and index it came from.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio
{
        /// <summary>
        /// Only the first seven values are required; the rest default to null or 0.
        /// </summary>
        public sealed record PlainDiagnosticCard(
        string Id,
        string Severity,
        string LocationAndMember,
        string PhysicalReasonPlain,
        string SuggestedAction,
        IReadOnlyList<string> RuleCoachNotes,
        IReadOnlyList<string> TargetPaths,
        CheckRow SourceCheckRow = null,
        string CanvasTarget = null,
        System.Windows.Point? WorldFocusPoint = null,
        string SourceRawIssue = null,
        IReadOnlyList<CoachAdvice> SourceCoach = null,
        int SourceIndex = 0)
    {
        /// <summary>
        /// Each property shares its parameter's name and is initialized from it, so it replaces the
        /// one a positional record would otherwise create, and a with-expression can change it.
        /// </summary>
        public string Id { get; init; } = Id;
        public string Severity { get; init; } = Severity;
        public string LocationAndMember { get; init; } = LocationAndMember;
        public string PhysicalReasonPlain { get; init; } = PhysicalReasonPlain;
        public string SuggestedAction { get; init; } = SuggestedAction;
        /// <summary>
        /// Equality compares lists by their own Equals, so separate lists with the same items match
        /// only if that list type compares contents.
        /// </summary>
        public IReadOnlyList<string> RuleCoachNotes { get; init; } = RuleCoachNotes;
        public IReadOnlyList<string> TargetPaths { get; init; } = TargetPaths;
        public CheckRow SourceCheckRow { get; init; } = SourceCheckRow;
        public string CanvasTarget { get; init; } = CanvasTarget;
        public System.Windows.Point? WorldFocusPoint { get; init; } = WorldFocusPoint;
        public string SourceRawIssue { get; init; } = SourceRawIssue;
        public IReadOnlyList<CoachAdvice> SourceCoach { get; init; } = SourceCoach;
        public int SourceIndex { get; init; } = SourceIndex;
    }
}
