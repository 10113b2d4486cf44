/*
 * Small types the publishers and the start share: a listing's outcome, a captcha request, the
 * agent's profile, messages and the error log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace HouseClient
{
    /// <summary>
    /// MainForm reads Id and Url only from a successful post. PostNext builds its failures with
    /// both set to null and the text in Message.
    /// </summary>
    public class HousePostStatus
    {
        public bool Success { get; set; }
        public string Url { get; set; }
        public string Id { get; set; }
        public string Message { get; set; }

        public static HousePostStatus Create(bool success, string url, string id)
        {
            // Message is left null here; callers that need one set it afterwards.
            return new HousePostStatus { Success = success, Url = url, Id = id };
        }
    }

    public class InputImageCodeArgs : EventArgs
    {
        /// <summary>
        /// Carries the publisher that asked. The prompt can then send its answer, and ask for a new
        /// image, to the same instance that holds the session.
        /// </summary>
        public InputImageCodeArgs(HousePostBase poster, Image image, string title)
        {
            Poster = poster;
            Image = image;
            Title = title;
        }

        public HousePostBase Poster { get; private set; }
        public Image Image { get; private set; }
        public string Title { get; private set; }
    }

    /// <summary>The agent whose listings these are.</summary>
    public class UserInfo
    {
        public string DisplayName { get; set; }
        public string Mobile { get; set; }
        public string OICQ { get; set; }
        public string Email { get; set; }
    }

    public static class HouseGlobal
    {
        /// <summary>
        /// Shared by every publisher in the process. It starts as an empty profile, so DisplayName
        /// and Mobile are null until something fills them in.
        /// </summary>
        public static UserInfo CurrentUser { get; set; } = new UserInfo();
    }

    public static class StringResource
    {
        public const string FormError = "提交失败，网站返回了无法识别的页面";
        public const string NoAnswer = "网站没有响应，请检查网络连接";
        public const string NotSupported = "本网站不支持此操作";
    }

    public static class LogManager
    {
        /// <summary>
        /// error.log sits beside the executable. The same static string also serves as the lock
        /// below, so writes from several pool threads append one at a time within this process.
        /// </summary>
        static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");

        public static void Error(string message)
        {
            Error(message, null);
        }

        public static void Error(string message, Exception ex)
        {
            lock (path)
            {
                // Each entry is a timestamp and the message. The exception's full text, when there
                // is one, goes on the following lines.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message
                    + (ex == null ? "" : Environment.NewLine + ex) + Environment.NewLine, Encoding.UTF8);
            }
        }
    }

    public static class HouseIdHelper
    {
        /// <summary>Text between the last start and the next end after it: "/preview/123.html" gives "123".</summary>
        public static string Substring(string text, char start, char end)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            // When start is absent, LastIndexOf gives -1 and the cut begins at 0, so "123.html"
            // with '/' and '.' still gives "123". When end is absent, the rest of the text is
            // returned.
            string rest = text.Substring(text.LastIndexOf(start) + 1);
            int i = rest.IndexOf(end);
            return i < 0 ? rest : rest.Substring(0, i);
        }
    }

    public class HouseHelper
    {
        public static readonly HouseHelper Instance = new HouseHelper();

        public Queue<T> ListToQueue<T>(List<T> list)
        {
            return new Queue<T>(list);
        }

        /// <summary>The named query parameter of url, or null.</summary>
        public string GetUrlParamByName(string url, string name)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            int i = url.IndexOf('?');
            // Without a '?' the whole url is parsed as a query string. For example, "list?x=1&y=2"
            // with name "y" gives "2"; an absent name gives null.
            return HttpUtility.ParseQueryString(i < 0 ? url : url.Substring(i + 1))[name];
        }

        /// <summary>html without its tags, entities decoded.</summary>
        public string GetInnerText(string html)
        {
            // Tags are removed before entities are decoded, so "&lt;b&gt;" survives as the text
            // "<b>".
            return HttpUtility.HtmlDecode(Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty));
        }

        /// <summary>The quoted arguments of a script call, in order: f("a", 1, "b") gives a, b.</summary>
        public string[] ParseJsParam(string script, char quote)
        {
            var result = new List<string>();
            // Splitting on the quote leaves the quoted text at odd indexes. f("a", 1, "b") splits
            // into f(, a, `, 1, `, b, ), and indexes 1 and 3 give a and b. An unclosed last quote
            // adds nothing.
            string[] parts = (script ?? string.Empty).Split(quote);
            for (int i = 1; i < parts.Length - 1; i += 2)
            {
                result.Add(parts[i]);
            }
            return result.ToArray();
        }

        /// <summary>The quoted value assigned to name in a script (name = "..." or name: '...'), else defaultValue.</summary>
        public string GetValueByParamName(string script, string name, string defaultValue)
        {
            // The \1 makes the closing quote match the opening one. The lazy .*? stops at the
            // first such quote, and Singleline lets a value span lines. Only the first assignment
            // found in the script is used.
            Match m = Regex.Match(script ?? string.Empty, Regex.Escape(name) + "\\s*[=:]\\s*(['\"])(.*?)\\1", RegexOptions.Singleline);
            return m.Success ? m.Groups[2].Value : defaultValue;
        }
    }
}
