using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SELTELOR.ViewSheetManager.Core.Planning;

/// <summary>
/// Fresh numbers for new sheets. The digit count of the start text sets the
/// zero-padded width of every generated number.
/// </summary>
public sealed class SheetNumbering
{
    private readonly string _prefix;
    private readonly string _suffix;
    private readonly int _width;
    private long _next;

    private SheetNumbering(string prefix, long start, int width, string suffix)
    {
        _prefix = prefix ?? string.Empty;
        _suffix = suffix ?? string.Empty;
        _width = width;
        _next = start;
    }

    public static bool TryCreate(string prefix, string? startText, string suffix, out SheetNumbering? numbering)
    {
        numbering = null;
        startText = (startText ?? string.Empty).Trim();
        // At most 12 digits, which keeps the value within range for long.Parse.
        if (startText.Length == 0 || startText.Length > 12)
        {
            return false;
        }
        foreach (char c in startText)
        {
            // Only ASCII digits are allowed, so signs and Unicode digits are rejected before
            // parsing.
            if (c < '0' || c > '9') return false;
        }
        // The width comes from the typed text, so "007" makes every number at least three digits.
        // Longer numbers are not truncated.
        numbering = new SheetNumbering(prefix, long.Parse(startText, CultureInfo.InvariantCulture), startText.Length, suffix);
        return true;
    }

    /// <summary>
    /// Example: prefix "A", width 3 and letter "B" make 12 into "A012B".
    /// </summary>
    public string Format(long number, string letter = "") => _prefix + number.ToString(CultureInfo.InvariantCulture).PadLeft(_width, '0') + (letter ?? string.Empty) + _suffix;

    public long Peek => _next;

    /// <summary>
    /// Returns the current value and then advances it.
    /// </summary>
    public long Take() => _next++;

    /// <summary>
    /// Takes the next number whose formatted form, combined with any of the
    /// given letters, is not already in use.
    /// </summary>
    public long TakeFree(ISet<string> taken, IReadOnlyList<string> letters)
    {
        while (true)
        {
            // The counter advances even for used numbers, so they are skipped for good.
            long number = _next++;
            bool used = false;
            // With an empty letters list no number counts as used, so the first candidate is
            // always returned.
            foreach (string letter in letters)
            {
                if (taken.Contains(Format(number, letter)))
                {
                    used = true;
                    break;
                }
            }
            if (!used)
            {
                return number;
            }
        }
    }

    /// <summary>
    /// Letters appended to a base number for linked fragments:
    /// 1A, 1B, ..., 1Z, 1AA, 1AB...
    /// </summary>
    public static string Letter(int index)
    {
        if (index < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        var sb = new System.Text.StringBuilder();
        while (index > 0)
        {
            // Decrementing first gives bijective base-26 with no zero digit. Example: 27 becomes
            // 26, which gives A then A, making "AA".
            index--;
            sb.Insert(0, (char)('A' + index % 26));
            index /= 26;
        }
        return sb.ToString();
    }
}
