/*
 * One request to a stand-in site: its address, query, form fields and uploaded files decoded in
 * the site's charset, the session behind its cookie, and the ways to answer it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace SiteStubs
{
    public class Req
    {
        const string SessionCookie = "STUBSESSID";
        static readonly Random random = new Random();
        readonly HttpListenerContext ctx;
        Dictionary<string, string> session;

        public Req(StubServer server, Site site, HttpListenerContext ctx, Uri url)
        {
            Server = server;
            Site = site;
            this.ctx = ctx;
            Url = url;
            Method = ctx.Request.HttpMethod;
            Query = HttpUtility.ParseQueryString(url.Query.TrimStart('?'), site.Charset);
            Form = new NameValueCollection();
            Files = new Dictionary<string, List<Upload>>();
            if (ctx.Request.HasEntityBody)
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                string type = ctx.Request.ContentType ?? "";
                if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    ParseMultipart(body, type.Substring(type.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim('"'));
                }
                else
                {
                    Form = HttpUtility.ParseQueryString(Encoding.GetEncoding("iso-8859-1").GetString(body), site.Charset);
                }
            }
        }

        public StubServer Server { get; private set; }
        public Site Site { get; private set; }
        public Uri Url { get; private set; }
        public string Method { get; private set; }
        public string Path { get { return Url.AbsolutePath; } }
        public NameValueCollection Query { get; private set; }
        public NameValueCollection Form { get; private set; }
        public Dictionary<string, List<Upload>> Files { get; private set; }
        public bool Answered { get; private set; }
        public bool IsPost { get { return Method == "POST"; } }

        /// <summary>A form field, else a query parameter.</summary>
        public string this[string name] { get { return Form[name] ?? Query[name]; } }

        public bool Is(string path)
        {
            return string.Equals(Path, path, StringComparison.OrdinalIgnoreCase);
        }

        public Upload File(string name)
        {
            List<Upload> list;
            return Files.TryGetValue(name, out list) ? list[0] : null;
        }

        public Dictionary<string, string> Session
        {
            get
            {
                if (session == null)
                {
                    Cookie c = ctx.Request.Cookies[SessionCookie];
                    session = c == null ? null : Server.GetSession(c.Value, false);
                    if (session == null)
                    {
                        string id = Guid.NewGuid().ToString("N");
                        session = Server.GetSession(id, true);
                        SetCookie(SessionCookie, id);
                    }
                }
                return session;
            }
        }

        /// <summary>The account logged in on this session, or null.</summary>
        public string User
        {
            get
            {
                string user;
                return Session.TryGetValue("user", out user) ? user : null;
            }
        }

        /// <summary>Logs the session in when the account is the stub's own, and says whether it was.</summary>
        public bool Login(string user, string password)
        {
            // Only the one user and password given on the stubs' command line log in, because the
            // stub keeps no other accounts, unlike a member site, which accepts any account
            // registered with it.
            if (user != Server.User || password != Server.Password)
            {
                return false;
            }
            Session["user"] = user;
            return true;
        }

        public void SetCookie(string name, string value)
        {
            string cookie = name + "=" + value + "; path=/";
            if (Site.CookieDomain != null)
            {
                cookie += "; domain=" + Site.CookieDomain;
            }
            ctx.Response.Headers.Add("Set-Cookie", cookie);
        }

        public void Send(string html, int status = 200)
        {
            SendBytes(Site.Charset.GetBytes(html), "text/html; charset=" + Site.Charset.WebName, status);
        }

        public void SendBytes(byte[] data, string contentType, int status = 200)
        {
            Answered = true;
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        public void Redirect(string location)
        {
            ctx.Response.Headers["Location"] = location;
            Send("<html><body><a href=\"" + location + "\">moved</a></body></html>", 302);
        }

        /// <summary>Draws a new captcha of the given length, keeps its code in the session and sends it.</summary>
        public void SendCaptcha(int length, string alphabet)
        {
            string code;
            lock (random)
            {
                code = new string(Enumerable.Range(0, length).Select(_ => alphabet[random.Next(alphabet.Length)]).ToArray());
            }
            Session["captcha"] = code;
            Server.LastCaptcha = code;
            using (var bmp = new Bitmap(16 * length + 10, 30))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericMonospace, 16, FontStyle.Bold))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawString(code, font, Brushes.DarkBlue, 4, 3);
                bmp.Save(ms, ImageFormat.Png);
                SendBytes(ms.ToArray(), "image/png");
            }
        }

        /// <summary>Whether the code matches the session's captcha; each code is good for one check.</summary>
        public bool CaptchaOk(string code, bool ignoreCase)
        {
            string expected;
            if (!Session.TryGetValue("captcha", out expected))
            {
                return false;
            }
            Session.Remove("captcha");
            return string.Equals(expected, code, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        public static string H(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        void ParseMultipart(byte[] body, string boundary)
        {
            Encoding latin = Encoding.GetEncoding("iso-8859-1");
            string all = latin.GetString(body);
            string delimiter = "--" + boundary;
            foreach (string part in all.Split(new[] { delimiter }, StringSplitOptions.None).Skip(1))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0)
                {
                    continue;
                }
                string head = Site.Charset.GetString(latin.GetBytes(part.Substring(0, headEnd)));
                string content = part.Substring(headEnd + 4);
                if (content.EndsWith("\r\n"))
                {
                    content = content.Substring(0, content.Length - 2);
                }
                string name = HeadValue(head, "name");
                string fileName = HeadValue(head, "filename");
                if (fileName == null)
                {
                    Form.Add(name, Site.Charset.GetString(latin.GetBytes(content)));
                    continue;
                }
                string type = null;
                foreach (string line in head.Split('\n'))
                {
                    if (line.Trim().StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        type = line.Substring(line.IndexOf(':') + 1).Trim();
                    }
                }
                if (!Files.ContainsKey(name))
                {
                    Files[name] = new List<Upload>();
                }
                Files[name].Add(new Upload { FileName = fileName, ContentType = type, Data = latin.GetBytes(content) });
            }
        }

        static string HeadValue(string head, string key)
        {
            string marker = " " + key + "=\"";
            int i = head.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0)
            {
                marker = ";" + key + "=\"";
                i = head.IndexOf(marker, StringComparison.Ordinal);
            }
            if (i < 0)
            {
                return null;
            }
            i += marker.Length;
            return head.Substring(i, head.IndexOf('"', i) - i);
        }
    }
}
