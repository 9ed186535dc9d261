using System;
using System.Globalization;

namespace Utils
{
    public static class DateExtensions
    {
        private static readonly PersianCalendar Persian = new PersianCalendar();

        public static string GetSystemDate(this DateTime date)
        {
            return string.Format("{0:0000}/{1:00}/{2:00}", Persian.GetYear(date), Persian.GetMonth(date), Persian.GetDayOfMonth(date));
        }

        public static DateTime GetSystemDate(this string date, bool isPersian)
        {
            var parts = date.Trim().Split('/', '-');
            int year = int.Parse(parts[0]), month = int.Parse(parts[1]), day = int.Parse(parts[2]);
            return isPersian ? Persian.ToDateTime(year, month, day, 0, 0, 0, 0) : new DateTime(year, month, day);
        }

        public static string GetSystemDateToSql(DateTime date, bool isPersian)
        {
            return "'" + (isPersian ? date.GetSystemDate() : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + "'";
        }

        public static string GetFullTime(this DateTime date)
        {
            return date.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string GetTime(this DateTime date)
        {
            return date.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
