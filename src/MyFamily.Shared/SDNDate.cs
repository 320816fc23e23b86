using System;
using MyFamily.Shared.Interfaces;

namespace MyFamily.Shared
{
    /// <summary>
    /// Sort keys of dates: ((serial day number * 3 + precision) * 4 + qualifier rank), where
    /// precision is 0 for a year alone, 1 for month and year, 2 for a full date, and the rank
    /// puts before, about/exact and after of one day in that order.
    /// </summary>
    public static class SDNDate
    {
        /// <summary>
        /// The largest year that the encoding holds (years run from 1 to MaxYear).
        /// </summary>
        public const int MaxYear = 9999;

        /// <summary>
        /// Encodes a Gregorian date; a missing month or day sorts before the first one and a day
        /// past the month's end (29 Feb of a common year) counts as its last day.
        /// </summary>
        public static uint Encode(int year, int? month, int? day, DateModifier modifier)
        {
            if (year < 1 || year > MaxYear)
                throw new ArgumentOutOfRangeException(nameof(year));
            if (month.HasValue && (month < 1 || month > 12))
                throw new ArgumentOutOfRangeException(nameof(month));
            if (day.HasValue && (!month.HasValue || day < 1 || day > 31))
                throw new ArgumentOutOfRangeException(nameof(day));
            int m = month ?? 1;
            int d = Math.Min(day ?? 1, DateTime.DaysInMonth(year, m));
            long sdn = ToSerialDay(year, m, d);
            int precision = day.HasValue ? 2 : month.HasValue ? 1 : 0;
            return (uint)((sdn * 3 + precision) * 4 + Rank(modifier));
        }

        internal static void Decode(uint key, out int year, out int month, out int day, out bool hasMonth, out bool hasDay)
        {
            long rest = key / 4;
            long precision = rest % 3;
            // Fliegel and Van Flandern's inverse of the Gregorian serial day number.
            long a = rest / 3 + 32044;
            long b = (4 * a + 3) / 146097;
            long c = a - 146097 * b / 4;
            long d = (4 * c + 3) / 1461;
            long e = c - 1461 * d / 4;
            long m = (5 * e + 2) / 153;
            day = (int)(e - (153 * m + 2) / 5 + 1);
            month = (int)(m + 3 - 12 * (m / 10));
            year = (int)(100 * b + d - 4800 + m / 10);
            if (year < 1 || year > MaxYear)
                throw new ArgumentOutOfRangeException(nameof(key));
            hasMonth = precision >= 1;
            hasDay = precision == 2;
        }

        private static long ToSerialDay(int year, int month, int day)
        {
            long a = (14 - month) / 12;
            long y = year + 4800 - a;
            long m = month + 12 * a - 3;
            return day + (153 * m + 2) / 5 + 365 * y + y / 4 - y / 100 + y / 400 - 32045;
        }

        private static int Rank(DateModifier modifier)
        {
            switch (modifier)
            {
                case DateModifier.Before:
                case DateModifier.To:
                    return 0;
                case DateModifier.About:
                case DateModifier.Estimated:
                case DateModifier.Calculated:
                    return 1;
                case DateModifier.After:
                    return 3;
                default:
                    return 2;
            }
        }
    }
}
