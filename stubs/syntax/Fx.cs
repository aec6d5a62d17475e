// Stand-in for the maker's utility library syntax (namespace syntax), which can't be had:
// the members that the engine calls, written from their callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;

namespace syntax
{
    public static class StringFx
    {
        /// <summary>Escapes a value for use as a regex replacement, so that "$" stays a "$".</summary>
        public static string RegexEscapeReplacement(string value)
        {
            return value?.Replace("$", "$$");
        }

        /// <summary>Escapes a value as a regex pattern ("search") or replacement ("replace"), unless it is a regex already.</summary>
        public static string RegexEscapeFilter(string value, string usage, bool isRegex)
        {
            if (isRegex || value == null) return value;
            return usage == "search" ? Regex.Escape(value) : RegexEscapeReplacement(value);
        }

        public static string ToFirstletterUppercase(string value)
        {
            return String.IsNullOrEmpty(value) ? value : value.Substring(0, 1).ToUpper() + value.Substring(1).ToLower();
        }

        public static string JsEscape(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value);
        }

        public static string JsonEscape(string value)
        {
            return value == null ? null : JsonConvert.ToString(value).Trim('"');
        }

        /// <summary>The first value that is not empty.</summary>
        public static string Coalesce(params string[] values)
        {
            return values.FirstOrDefault(value => !String.IsNullOrEmpty(value));
        }

        public static string RemoveDiacritics(string value)
        {
            if (value == null) return null;
            var kept = value.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark);
            return new string(kept.ToArray()).Normalize(NormalizationForm.FormC);
        }

        /// <summary>Makes a value fit for a file name: white space and the characters a file name or URL can't hold become "-".</summary>
        public static string ReplaceHtmlFilenameSpecialChars(string value, bool lowercase, bool removeBrackets)
        {
            if (value == null) return null;
            if (lowercase) value = value.ToLower();
            if (removeBrackets) value = Regex.Replace(value, @"[()\[\]{}]", String.Empty);
            return Regex.Replace(value.Trim(), @"[\s/\\:*?""<>|&#%+]+", "-");
        }

        public static string StripXmlDeclaration(this string value, bool trim)
        {
            if (value == null) return null;
            value = Regex.Replace(value, @"^\s*<\?xml[^>]*\?>", String.Empty);
            return trim ? value.Trim() : value;
        }
    }

    public static class EnumerableFx
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }
    }

    public static class DateFx
    {
        public static DateTime GetDateFromUnixTime(double unixTime)
        {
            return DateTime.UnixEpoch.AddSeconds(unixTime).ToLocalTime();
        }

        public static string GetUnixTimestamp(DateTime date)
        {
            return new DateTimeOffset(date).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class XmlFx
    {
        public static string XmlUnescape(string value)
        {
            return value?.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }
    }

    public static class ConversionFx
    {
        public static string ByteArrayToString(byte[] bytes, Encoding encoding)
        {
            return encoding.GetString(bytes);
        }

        public static bool StringToBoolean(string value)
        {
            return new[] { "true", "1", "yes", "on" }.Contains(value?.Trim().ToLower());
        }
    }

    public static class WebFx
    {
        /// <summary>Joins URL parts with one "/" between each two.</summary>
        public static string UrlPathCombine(params string[] parts)
        {
            var kept = parts.Where(part => !String.IsNullOrEmpty(part)).ToList();
            return String.Join("/", kept.Select((part, i) => i == 0 ? part.TrimEnd('/') : part.Trim('/')));
        }
    }
}

namespace syntax.StringFxExtensions
{
    public static class StringFxExtensions
    {
        public static bool StringStartsWith(this string value, string[] values, StringComparison comparison)
        {
            return values.Any(v => value.StartsWith(v, comparison));
        }

        public static bool StringEndsWith(this string value, string[] values, StringComparison comparison)
        {
            return values.Any(v => value.EndsWith(v, comparison));
        }

        public static bool StringEquals(this string value, string[] values, StringComparison comparison)
        {
            return values.Any(v => value.Equals(v, comparison));
        }
    }
}
