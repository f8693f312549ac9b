/*
 * Pulls "label: value" pairs out of free status text with one regular expression and yields them
 * lazily as records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BotLab.Client.PlaySession;

public record SimplePerformanceMetric(string label, string value)
{
    static public IEnumerable<SimplePerformanceMetric> ParsePerformanceMetricsFromStatusText(string statusText)
    {
        // Example: "speed: 12 km/h, fuel: 40%" yields ("speed", "12 km/h") and ("fuel", "40%"); a
        // value ends at a comma, a line break, two whitespace characters, the end of the text, or
        // a period not preceded by a digit.
        var matches =
            Regex.Matches(
                statusText,
                @"(?<label>([\d\w\/_²³%]+([ ][\d\w\/_²³%]+)*))\:(?<value>[ ]*([\d\w\/_²³%]|(?<=\d)\.)+([ ]([\d\w\/_²³%]|(?<=\d)\.)+)*\s*)(?=($|[,\n\r]|\s{2}|((?<!\d)\.)))");

        foreach (var match in matches.OfType<Match>())
        {
            var label = match.Groups["label"]?.Value?.Trim();
            var value = match.Groups["value"]?.Value?.Trim();

            if (!(0 < label?.Length) ||
                !(0 < value?.Length))
            {
                continue;
            }

            yield return new SimplePerformanceMetric(label, value);
        }
    }
}
