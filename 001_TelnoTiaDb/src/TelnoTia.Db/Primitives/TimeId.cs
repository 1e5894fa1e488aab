/*
 * Encodes calendar dates as integers: year Y, month M and day D become Y*10000+M*100+D, and -1
 * stands for no date (DateTime.MinValue). The class converts mixed inputs to this form, extracts
 * parts, shifts dates and builds period start days.
 */
using System;

namespace TelnoTia.Db
{
    public class TimeId
    {
        /// <summary>
        /// DateTime values are converted, and Int32 and Int64 pass through unchecked; an Int64 is
        /// truncated by the cast. Other values that parse as integers are kept when they are at
        /// least 19000000, and smaller ones are read as OLE Automation day numbers. Remaining text
        /// goes to Convert.ToDateTime, which throws when it cannot parse the text.
        /// </summary>
        public static int ToTimeId(object value)
        {
            if (value == null) return -1;
            if (value is DateTime) return FromDate((DateTime)value);

            if (value is Int64)
            {
                return (int)(Int64)value;
            }

            if (value is Int32)
            {
                return (int)value;
            }

            int val;
            if (Int32.TryParse(value.ToString(), out val))
            {
                if (val >= 19000000)
                    return val;
                return FromDate(DateTime.FromOADate(val));
            }

            if (value is String)
            {
                return FromDate(Convert.ToDateTime((String)value));
            }

            return FromDate(Convert.ToDateTime(value));
        }

        public static DateTime TimeIdToDate(int timeId)
        {
            if (timeId == -1)
                return DateTime.MinValue;

            // Any part that is out of range, e.g. month 0, makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            return new DateTime(timeId / 10000, (timeId % 10000) / 100, timeId % 100);
        }

        public static int Year(int timeId)
        {
            return timeId / 10000;
        }

        public static int HalfYear(int timeId)
        {
            // Months 1–6 give (0..5)/6+1 = 1, and months 7–12 give 2.
            int month = (timeId % 10000) / 100 - 1;
            return month / 6 + 1;
        }

        public static int Quarter(int timeId)
        {
            int month = Month(timeId);
            // Months 1–3 give 1, 4–6 give 2, 7–9 give 3 and 10–12 give 4.
            return (month + 2) / 3;
        }

        public static int Month(int timeId)
        {
            return (timeId % 10000) / 100;
        }

        public static int Day(int timeId)
        {
            return timeId % 100;
        }

        /// <summary>
        /// Adds years, then months, then days, in that order. AddMonths clamps to the end of the
        /// month, so day 31 plus one month lands on that month's last day.
        /// </summary>
        public static int AdjustTimeId(int timeId, int years, int months, int days)
        {
            DateTime date = TimeIdToDate(timeId);
            date = date.AddYears(years);
            date = date.AddMonths(months);
            date = date.AddDays(days);
            return FromDate(date);
        }

        public static int FromDate(DateTime date)
        {
            // Mapping MinValue to -1 mirrors TimeIdToDate, so "no date" survives a round trip; the
            // time of day is dropped.
            if (date.Equals(DateTime.MinValue))
                return -1;

            return date.Year * 10000 + date.Month * 100 + date.Day;
        }

        public static int FromDay(int year, int month, int day)
        {
            return year * 10000 + month * 100 + day;
        }

        public static int FromMonth(int year, int month)
        {
            return year * 10000 + month * 100 + 1;
        }

        public static int FromQuarter(int year, int quarter)
        {
            // Quarter q starts at month 3q-2, so q=3 gives month 7, day 1. FromHalf likewise uses
            // 6h-5, which gives month 1 or 7. Neither method checks its range.
            return year * 10000 + (quarter * 3 - 2) * 100 + 1;
        }

        public static int FromHalf(int year, int half)
        {
            return year * 10000 + (half * 6 - 5) * 100 + 1;
        }

        public static int FromYear(int year)
        {
            return year * 10000 + 100 + 1;
        }
    }
}
