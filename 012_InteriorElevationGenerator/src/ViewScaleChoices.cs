/*
 * Builds the scale list offered to the user: fifteen imperial architectural scales and twelve
 * metric ratios, each labelled with its 1:N ratio. The saved scale is added when it matches none
 * of them. The result is ordered by denominator and read-only. Normalize maps any denominator
 * outside 1..24000 to 48.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace InteriorElevationGenerator
{
    public sealed class ViewScaleChoice
    {
        public int Denominator { get; }
        public string Label { get; }

        internal ViewScaleChoice(int denominator, string label)
        {
            Denominator = denominator;
            Label = label;
        }

        public override string ToString()
        {
            return Label;
        }
    }

    public static class ViewScaleChoices
    {
        public static IReadOnlyList<ViewScaleChoice> Create(int savedDenominator)
        {
            // Keys are denominators: at 48, one foot (12 in) is drawn as 12 / 48 = 0.25 in.
            var architectural = new Dictionary<int, string>
            {
                [1] = "Full size",
                [2] = @"6"" = 1'-0""",
                [4] = @"3"" = 1'-0""",
                [8] = @"1 1/2"" = 1'-0""",
                [12] = @"1"" = 1'-0""",
                [16] = @"3/4"" = 1'-0""",
                [24] = @"1/2"" = 1'-0""",
                [32] = @"3/8"" = 1'-0""",
                [48] = @"1/4"" = 1'-0""",
                [64] = @"3/16"" = 1'-0""",
                [96] = @"1/8"" = 1'-0""",
                [128] = @"3/32"" = 1'-0""",
                [192] = @"1/16"" = 1'-0""",
                [384] = @"1/32"" = 1'-0""",
                [768] = @"1/64"" = 1'-0"""
            };
            var metric = new[] { 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 5000 };
            var choices = architectural
                .Select(pair => new ViewScaleChoice(pair.Key, pair.Value + " (1:" + pair.Key.ToString(CultureInfo.InvariantCulture) + ")"))
                .Concat(metric.Select(value => new ViewScaleChoice(value, "1:" + value.ToString(CultureInfo.InvariantCulture) + " · Metric")))
                .ToList();
            // A saved 0 normalizes to 48, which is already listed, so nothing is added; a saved 75
            // adds "1:75 · Saved custom".
            int saved = Normalize(savedDenominator);
            if (choices.All(choice => choice.Denominator != saved))
                choices.Add(new ViewScaleChoice(saved, "1:" + saved.ToString(CultureInfo.InvariantCulture) + " · Saved custom"));
            return choices.OrderBy(choice => choice.Denominator).ToList().AsReadOnly();
        }

        public static int Normalize(int denominator)
        {
            return denominator >= 1 && denominator <= 24000 ? denominator : 48;
        }
    }
}
