/*
 * Splits a condition into metric, operator and threshold, reads the metric from a VisualEvalState
 * and compares the two. A wrong token count, an unparseable threshold or an unknown operator
 * yields false rather than an exception.
 */
namespace DXRenderer;

using static App.Text.StringTable;

using System;

/// <summary>
/// Evaluates graph conditions of the form "metric operator threshold".
/// </summary>
public static class VisualConditionEvaluator
{
    public static bool Eval(string condition, VisualEvalState state)
    {
        // Empty entries are dropped, so doubled spaces still give three parts. Tabs are not
        // separators.
        string[] parts = condition.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
            return false;

        string metric = parts[0];
        string op = parts[1];
        string thresholdText = parts[2];
        float value = GetMetric(metric, state);
        // An unparseable threshold fails the check; parsing uses the invariant number format, so
        // "0.5" reads the same on every machine.
        if (!float.TryParse(thresholdText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float threshold))
            return false;

        if (op == OperatorGreater()) return value > threshold;
        if (op == OperatorGreaterOrEqual()) return value >= threshold;
        if (op == OperatorLess()) return value < threshold;
        if (op == OperatorLessOrEqual()) return value <= threshold;
        // Equality uses a 0.001 tolerance: 0.9995 against a threshold of 1 differs by 0.0005 and
        // counts as equal. Not-equal is the exact complement.
        if (op == OperatorEqual()) return Math.Abs(value - threshold) < 0.001f;
        if (op == OperatorNotEqual()) return Math.Abs(value - threshold) >= 0.001f;
        return false;
    }

    // Unknown metric names read as zero.
    private static float GetMetric(string metric, VisualEvalState state)
    {
        // Lower-casing means condition text in any case matches, provided the table entries
        // themselves are lower case.
        string key = metric.ToLowerInvariant();
        if (key == MetricOverall()) return state.Overall;
        if (key == MetricBeat()) return state.BeatIntensity;
        if (key == MetricKick()) return state.KickLevel;
        if (key == MetricBpm()) return state.BPM;
        if (key == MetricSection()) return state.Section;
        if (key == MetricSectionConfidence()) return state.SectionConfidence;
        if (key == MetricAnticipation()) return state.BeatAnticipation;
        if (key == MetricTransient()) return state.Transient;
        if (key == MetricClarity()) return state.SpectralClarity;
        if (key == MetricMotionPersistence()) return state.MotionPersistence;
        // Flags map to 1 or 0 so they can be tested by comparing against 1.
        if (key == BeamsName()) return state.BeamsActive ? 1f : 0f;
        if (key == MetricLasers()) return state.LasersActive ? 1f : 0f;
        if (key == MetricPhraseBeat()) return state.PhraseBeat;
        return 0f;
    }
}
