using System;
using System.Collections.Generic;
using System.Globalization;
using MyFamily.Shared.Interfaces;

namespace MyFamily.Shared
{
    /// <summary>
    /// Reads the date text a user types, in GEDCOM's forms ("ABT 12 MAR 1900", "MAR 1900",
    /// "1900", "12 MAR", "BET 1900 AND 1910", "FROM 1900 TO 1910"), in any case.
    /// </summary>
    public static class DateExtensions
    {
        private static readonly string[] Months =
        {
            "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE",
            "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER"
        };

        private static readonly Dictionary<string, DateModifier> Qualifiers = new Dictionary<string, DateModifier>
        {
            { "ABT", DateModifier.About }, { "ABOUT", DateModifier.About }, { "CA", DateModifier.About },
            { "CIRCA", DateModifier.About }, { "BEF", DateModifier.Before }, { "BEFORE", DateModifier.Before },
            { "AFT", DateModifier.After }, { "AFTER", DateModifier.After }, { "EST", DateModifier.Estimated },
            { "CAL", DateModifier.Calculated }, { "BET", DateModifier.Between }, { "BETWEEN", DateModifier.Between },
            { "FROM", DateModifier.From }, { "TO", DateModifier.To }
        };

        /// <summary>
        /// The first date of the text, or null when the text is no date.
        /// </summary>
        public static Date DecodeDate(this string text)
        {
            DateModifier modifier;
            return Decode(text, out modifier);
        }

        /// <summary>
        /// The int of the date's first qualifier (0, Exact, when it has none or is no date).
        /// </summary>
        public static int GetDateModifier1(this string text)
        {
            DateModifier modifier;
            return Decode(text, out modifier) != null ? (int)modifier : (int)DateModifier.Exact;
        }

        private static Date Decode(string text, out DateModifier modifier)
        {
            modifier = DateModifier.Exact;
            if (string.IsNullOrWhiteSpace(text))
                return null;
            string[] words = text.Trim().ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int start = 0;
            if (Qualifiers.TryGetValue(words[0].TrimEnd('.'), out modifier))
                start = 1;
            // The second date of a range must be a date, but only the first one is returned.
            string separator = modifier == DateModifier.Between ? "AND" : modifier == DateModifier.From ? "TO" : null;
            int end = separator == null ? -1 : Array.IndexOf(words, separator, start);
            if (end < 0)
                end = words.Length;
            else if (DecodeSimple(words, end + 1, words.Length, DateModifier.Exact) == null)
                return null;
            return DecodeSimple(words, start, end, modifier);
        }

        private static Date DecodeSimple(string[] words, int start, int end, DateModifier modifier)
        {
            int count = end - start;
            if (count < 1 || count > 3)
                return null;
            // "12 MAR" is the only form that does not end with the year.
            bool hasYear = count != 2 || !char.IsDigit(words[start][0]);
            int year = 0, month = 0, day = 0;
            if (hasYear && !TryNumber(words[end - 1], SDNDate.MaxYear, out year))
                return null;
            int monthAt = hasYear ? end - 2 : end - 1;
            if (monthAt >= start && !TryMonth(words[monthAt], out month))
                return null;
            // A yearless 29 FEB is a date: 2000 is a leap year.
            if (monthAt > start && !TryNumber(words[start], DateTime.DaysInMonth(hasYear ? year : 2000, month), out day))
                return null;
            int? m = month > 0 ? month : (int?)null;
            int? d = day > 0 ? day : (int?)null;
            if (!hasYear)
                return new Date(null, m, d, null);
            return new Date(year, m, d, SDNDate.Encode(year, m, d, modifier));
        }

        private static bool TryMonth(string word, out int month)
        {
            string prefix = word.TrimEnd('.');
            month = prefix.Length < 3 ? 0 : Array.FindIndex(Months, name => name.StartsWith(prefix, StringComparison.Ordinal)) + 1;
            return month > 0;
        }

        private static bool TryNumber(string word, int max, out int value)
        {
            if (word.Length > 4 || !int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                value = 0;
                return false;
            }
            return value >= 1 && value <= max;
        }
    }
}
