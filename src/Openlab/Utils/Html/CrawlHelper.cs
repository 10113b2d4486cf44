/*
 * Text helpers the publishers use to cut answers apart and shape values.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Openlab.Utils.Html
{
    public static class CrawlHelper
    {
        /// <summary>Whether src holds start and, after it, end; then result is the text between them.</summary>
        public static bool TrySubString(string src, string start, string end, ref string result)
        {
            if (src == null)
            {
                return false;
            }
            int i = src.IndexOf(start);
            if (i < 0)
            {
                return false;
            }
            i += start.Length;
            int j = src.IndexOf(end, i);
            if (j < 0)
            {
                return false;
            }
            result = src.Substring(i, j - i);
            return true;
        }

        /// <summary>text cut to at most length characters.</summary>
        public static string SubString(string text, int length)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text.Length > length ? text.Substring(0, length) : text;
        }

        /// <summary>text without markup and without characters other than letters, digits and spaces.</summary>
        public static string FilterSpecialChars(string text)
        {
            string plain = Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty);
            return new string(plain.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());
        }

        /// <summary>Whether text contains part; false when either is empty.</summary>
        public static bool ContainsString(string text, string part)
        {
            return !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(part) && text.Contains(part);
        }

        /// <summary>A number from 0 to 99 in Chinese numerals: 3 gives 三, 12 gives 十二, 20 gives 二十.</summary>
        public static string ConvertIntToUpper(int number)
        {
            const string digits = "零一二三四五六七八九";
            if (number < 10)
            {
                return number < 0 ? number.ToString() : digits[number].ToString();
            }
            if (number >= 100)
            {
                return number.ToString();
            }
            return (number >= 20 ? digits[number / 10].ToString() : string.Empty) + "十" + (number % 10 == 0 ? string.Empty : digits[number % 10].ToString());
        }
    }

    public static class JSON
    {
        /// <summary>Objects as Hashtable, arrays as ArrayList, other values as the serializer reads them; null when json does not parse.</summary>
        public static object JsonDecode(string json)
        {
            try
            {
                return Convert(new JavaScriptSerializer().DeserializeObject(json));
            }
            catch (System.Exception ex)
            {
                HouseClient.LogManager.Error("JSON.JsonDecode " + json, ex);
                return null;
            }
        }

        static object Convert(object value)
        {
            var dict = value as IDictionary<string, object>;
            if (dict != null)
            {
                var table = new Hashtable();
                foreach (KeyValuePair<string, object> pair in dict)
                {
                    table[pair.Key] = Convert(pair.Value);
                }
                return table;
            }
            var array = value as object[];
            if (array != null)
            {
                return new ArrayList(array.Select(Convert).ToArray());
            }
            return value;
        }
    }
}
