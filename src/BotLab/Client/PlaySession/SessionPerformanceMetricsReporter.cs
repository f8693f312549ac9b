/*
 * Turns each step's list of label/value readings into a report, and keeps memory across calls for
 * the whole session. The constructor decodes the code tree's files to text once. Each
 * AddStepPerformanceMetrics call then trims the readings, records the first and last value per
 * label, and updates a per-label flag. Once that flag is set, the label stays out of the rising
 * list for the rest of the session. Labels and values are also searched in the decoded texts as
 * whole words, with results cached per string. Calls must come in step order, because each reading
 * is compared with the one from the previous call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Pine;

namespace BotLab.Client.PlaySession;

public class SessionPerformanceMetricsReporter
{
    readonly TreeNodeWithStringPath botCodeTree;

    readonly IImmutableList<string> botCodeFileTexts;

    /// <summary>
    /// Caches the whole-word search result per searched string, so a repeated label or value is not
    /// scanned across all texts again.
    /// </summary>
    readonly ConcurrentDictionary<string, bool> labelFoundInBotCodeCache = new();

    readonly ConcurrentDictionary<string, string> performanceMetricsFirstValueInSession = new();

    readonly IDictionary<string, string> lastSeenValueFromLabel = new ConcurrentDictionary<string, string>();

    /// <summary>
    /// Entries are only ever set to true, so a label present here stays out of the rising list for
    /// the rest of the session.
    /// </summary>
    readonly IDictionary<string, bool> labelsSeenNotMonotonicallyIncreasing = new ConcurrentDictionary<string, bool>();

    public SessionPerformanceMetricsReporter(
        TreeNodeWithStringPath botCodeTree)
    {
        this.botCodeTree = botCodeTree;

        // Every blob in the tree, at any depth, is decoded as UTF-8; blobs whose decoding throws
        // or yields empty text are dropped, so the search only sees non-empty texts.
        this.botCodeFileTexts =
            botCodeTree.EnumerateBlobsTransitive()
            .Select(filePathAndContent =>
            {
                try
                {
                    return Encoding.UTF8.GetString(filePathAndContent.blobContent.Span);
                }
                catch
                {
                    return null;
                }
            })
            .Where(text => 0 < text?.Length)
            .ToImmutableList();
    }

    bool labelFoundInBotCode(string label)
    {
        return labelFoundInBotCodeCache.GetOrAdd(
            label,
            labelFoundInBotCodeIgnoringCache);
    }


    bool labelFoundInBotCodeIgnoringCache(string label)
    {
        foreach (var botCodeFileText in botCodeFileTexts)
        {
            // The lookarounds require that no letter, digit or underscore touches the match, so
            // "gold" matches in "gold = 3" but not in "golden"; Regex.Escape makes characters such
            // as "%" or "/" literal.
            if (Regex.IsMatch(
                botCodeFileText,
                @"(?<![\w\d])" + Regex.Escape(label) + @"(?![\w\d])"))
            {
                return true;
            }
        }

        return false;
    }

    static (long integer, string unit)? ParseIntegerValueAndUnit(string composition)
    {
        // Leading digits, then either nothing or a non-digit followed by anything: "120 ms" gives
        // (120, "ms"), "45" gives (45, ""), "12.5s" gives (12, ".5s"), and "x5" gives null.
        var match = Regex.Match(
            composition,
            @"^(\d+)(|[\D].*)$");

        if (!match.Success)
            return null;

        // A digit run too large for a long fails here, and the value then counts as non-numeric.
        if (!long.TryParse(match.Groups[1].Value, out var integer))
            return null;

        return (integer, match.Groups[2].Value.Trim());
    }

    public AppStepPerformanceMetricsReport AddStepPerformanceMetrics(
        IReadOnlyList<SimplePerformanceMetric> stepPerformanceMetricsBeforeLimitCount)
    {
        // Readings with an over-long label or value are dropped before the count cap, so the six
        // kept are the first six in input order that fit both limits.
        var stepPerformanceMetrics =
            stepPerformanceMetricsBeforeLimitCount
            .Where(metric =>
            metric.label.Length <= AppStepPerformanceMetricsReport.MetricLabelLengthLimit
            &&
            metric.value.Length <= AppStepPerformanceMetricsReport.MetricValueLengthLimit
            )
            .Take(6)
            .ToImmutableList();

        var labelsWithValuesMonotonicallyIncreasing = new List<AppStepPerformanceMetricsReport.LabelAndUnit>();

        foreach (var metric in stepPerformanceMetrics)
        {
            // Only the first value ever seen for a label is stored; later readings leave it
            // unchanged.
            performanceMetricsFirstValueInSession.GetOrAdd(metric.label, metric.value);

            var metricValueParsedIfInteger = ParseIntegerValueAndUnit(metric.value);

            if (lastSeenValueFromLabel.TryGetValue(metric.label, out var lastSeenValue))
            {
                var lastSeenValueParsed = ParseIntegerValueAndUnit(lastSeenValue);

                // Starts false, so a non-numeric current or previous value, or a change of unit,
                // flags the label. Example: "5 kg" then "7 kg" stays rising, while "7 kg" then "6
                // kg" or "7 g" sets the flag.
                var stillMonotonicallyIncreasing = false;

                if (lastSeenValueParsed.HasValue && metricValueParsedIfInteger.HasValue)
                    if (lastSeenValueParsed?.unit == metricValueParsedIfInteger?.unit)
                    {
                        var lastSeenValueLong = lastSeenValueParsed?.integer;
                        var metricValueLong = metricValueParsedIfInteger?.integer;

                        stillMonotonicallyIncreasing = lastSeenValueLong <= metricValueLong;
                    }

                if (!stillMonotonicallyIncreasing)
                {
                    labelsSeenNotMonotonicallyIncreasing[metric.label] = true;
                }
            }

            // A label never flagged yields false here, so a label's first numeric reading is
            // listed as rising.
            labelsSeenNotMonotonicallyIncreasing.TryGetValue(metric.label, out var notMonotonicallyIncreasing);

            if (metricValueParsedIfInteger.HasValue && !notMonotonicallyIncreasing)
            {
                labelsWithValuesMonotonicallyIncreasing.Add(
                    new AppStepPerformanceMetricsReport.LabelAndUnit(
                        metric.label,
                        metricValueParsedIfInteger.Value.unit));
            }

            // Stored after the comparison, so the next call compares against this reading.
            lastSeenValueFromLabel[metric.label] = metric.value;
        }

        var lastStepVisibleLabels =
            stepPerformanceMetrics.Select(labelAndValue => labelAndValue.label).ToImmutableHashSet();

        // Values are searched as well as labels; the set removes duplicates, and strings that
        // parse as int are skipped below, so a value like "45" is never searched.
        var mentionedLabelsAndValues =
            stepPerformanceMetrics
            .SelectMany(metric => new[]
            {
                metric.label,
                metric.value
            })
            .ToImmutableHashSet();

        var labelsAndValuesFoundInBotCode =
            mentionedLabelsAndValues
            .Where(label => false == int.TryParse(label, out _))
            .Where(labelFoundInBotCode)
            .ToArray();

        // First values are limited to labels present in this step and sorted by label; found
        // strings are sorted too.
        return new AppStepPerformanceMetricsReport
        {
            lastStepPerformanceMetrics = stepPerformanceMetrics,

            labelsFoundInAppCode = labelsAndValuesFoundInBotCode.OrderBy(c => c).ToImmutableList(),

            performanceMetricsFirstValueInSession =
            performanceMetricsFirstValueInSession
            .Where(labelAndValue => lastStepVisibleLabels.Contains(labelAndValue.Key))
            .Select(labelAndValue => new SimplePerformanceMetric(labelAndValue.Key, labelAndValue.Value))
            .OrderBy(metric => metric.label)
            .ToImmutableList(),

            labelsWithValuesMonotonicallyIncreasing =
            labelsWithValuesMonotonicallyIncreasing.ToImmutableList(),
        };
    }
}
