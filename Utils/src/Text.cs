using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
    public static class Text
    {
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNotEmpty(this string value)
        {
            return !IsEmpty(value);
        }

        public static bool IsNotEmpty<T>(this List<T> list)
        {
            return list != null && list.Count > 0;
        }

        public static bool Not(this bool value)
        {
            return !value;
        }

        public static long ToLong(this object value, long defaultValue = 0)
        {
            if (value == null || value is DBNull) return defaultValue;
            try
            {
                return Convert.ToInt64(value is string ? decimal.Parse((string)value, CultureInfo.InvariantCulture) : value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static decimal ToDecimal(this object value)
        {
            if (value == null || value is DBNull) return 0;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static string ToStringEmpty(this object value)
        {
            return value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool ToBool(this object value, bool defaultValue = false)
        {
            if (value == null || value is DBNull) return defaultValue;
            if (value is bool) return (bool)value;
            var text = value.ToString().Trim();
            bool result;
            if (bool.TryParse(text, out result)) return result;
            long number;
            return long.TryParse(text, out number) ? number != 0 : defaultValue;
        }

        public static string NullIf(this string value, string replacement)
        {
            return IsEmpty(value) ? replacement : value;
        }

        public static string ConvertPersianToArabic(this string value)
        {
            return value?.Replace('ی', 'ي').Replace('ک', 'ك');
        }

        public static string ConvertArabicToPersian(this string value)
        {
            return value?.Replace('ي', 'ی').Replace('ك', 'ک');
        }

        public static T ConvertPersianToArabic<T>(this T record)
        {
            return ConvertRecord(record, ConvertPersianToArabic);
        }

        public static T ConvertArabicToPersian<T>(this T record)
        {
            return ConvertRecord(record, ConvertArabicToPersian);
        }

        public static List<T> ConvertPersianToArabic<T>(this List<T> list)
        {
            list?.ForEach(x => ConvertRecord(x, ConvertPersianToArabic));
            return list;
        }

        public static List<T> ConvertArabicToPersian<T>(this List<T> list)
        {
            list?.ForEach(x => ConvertRecord(x, ConvertArabicToPersian));
            return list;
        }

        private static T ConvertRecord<T>(T record, Func<string, string> convert)
        {
            if (record == null) return record;
            var row = record as IDictionary<string, object>;
            if (row != null)
            {
                foreach (var key in row.Keys.ToList())
                    if (row[key] is string)
                        row[key] = convert((string)row[key]);
                return record;
            }
            if (record is string) return (T)(object)convert((string)(object)record);
            foreach (var property in record.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
                property.SetValue(record, convert((string)property.GetValue(record)));
            return record;
        }

        public static bool IsValidMobile(this string mobile)
        {
            return mobile != null && Regex.IsMatch(mobile.Trim(), @"^09\d{9}$");
        }

        public static string CodeStringDotNet(this string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "");
        }

        public static byte[] FromBase64String(this string value)
        {
            if (value == null) return null;
            var comma = value.IndexOf(',');
            return Convert.FromBase64String(value.StartsWith("data:") && comma > 0 ? value.Substring(comma + 1) : value);
        }

        public static string ToBase64File(this byte[] file)
        {
            return file == null || file.Length == 0 ? "" : "data:image/png;base64," + Convert.ToBase64String(file);
        }

        public static bool IsNumeric(this string value)
        {
            decimal number;
            return IsNotEmpty(value) && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
        }

        public static string ToNumber(this long value)
        {
            return value.ToString("#,0", CultureInfo.InvariantCulture);
        }

        public static T MappingModel<T>(this object source) where T : new()
        {
            var target = new T();
            if (source == null) return target;
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var from = source.GetType().GetProperty(property.Name);
                if (from != null && from.CanRead && property.PropertyType.IsAssignableFrom(from.PropertyType))
                    property.SetValue(target, from.GetValue(source));
            }
            return target;
        }

        public static string RemoveLeft(this string value, int count)
        {
            if (value == null) return null;
            return value.Length <= count ? "" : value.Substring(count);
        }
    }
}
