/*
 * Holds the outcome of one step as returned by the reporter: the kept readings, the first values
 * of those labels, the strings found in the code texts, and the labels still rising with their
 * units. It also carries the length limits the reporter filters by.
 */
using System.Collections.Generic;

namespace BotLab.Client.PlaySession;

public class AppStepPerformanceMetricsReport
{
    /// <summary>
    /// 2024-01-15: This value had to be increased from 20 to 40 to support the game Eternity Must Wait.
    /// An example encountered in that game: 'space station apple port services' 31 characters
    /// Another metric with a longer label in that game: 'space station core transfer system' 34 characters
    /// </summary>
    public static int MetricLabelLengthLimit => 40;

    /// <summary>
    /// 2024-09-07: This limit is too low in Eternity Must Wait for metric values like these:
    /// " 31250 units of material (8796/20050000)"
    /// " 100%"
    /// " 100%  ⤯0/s"
    /// " 0%    ⤰  13%"
    /// " 13%    ⤰  14%"
    /// " 0%    ⤰  25%  ⤴0%"
    /// " 40%    ⤰   Push  ⤴0%"
    /// " 40%    ⤰   Loop  ⤴0%"
    /// 
    /// </summary>
    public static int MetricValueLengthLimit => 20;

    /// <summary>
    /// All list fields start null, and AddStepPerformanceMetrics always sets all four.
    /// </summary>
    public IReadOnlyList<SimplePerformanceMetric> lastStepPerformanceMetrics = null;

    public IReadOnlyList<SimplePerformanceMetric> performanceMetricsFirstValueInSession = null;

    public IReadOnlyList<string> labelsFoundInAppCode = null;

    public IReadOnlyList<LabelAndUnit> labelsWithValuesMonotonicallyIncreasing = null;

    /// <summary>
    /// The unit is the trimmed text after the leading digits, and it is empty when the value is
    /// only digits.
    /// </summary>
    public record LabelAndUnit(string label, string unit);
}
