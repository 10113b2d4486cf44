/*
 * The HTTP helper against a small HttpListener that plays the server, reached as the default
 * proxy just as the stub sites are.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using HouseClient;
using Openlab.Utils;
using Openlab.Utils.Html;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the "stub" collection so that xUnit does not run it in parallel with the other classes
    /// that also replace WebRequest.DefaultWebProxy.
    /// </summary>
    [Collection("stub")]
    public class HttpHelperTests : IDisposable
    {
        /// <summary>
        /// The helper is built with this encoding and the listener writes its bodies in it, so the
        /// body assertions hold only while both sides agree.
        /// </summary>
        static readonly Encoding Gb = Encoding.GetEncoding("gb2312");
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Captured before the constructor installs the listener as proxy, so that Dispose can put
        /// back the fixture's proxy.
        /// </summary>
        readonly IWebProxy saved = WebRequest.DefaultWebProxy;
        /// <summary>
        /// Written by the listener thread for each request it serves and read by a test after the
        /// helper call returns, so they always describe only the latest request.
        /// </summary>
        string lastCookie, lastBody;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own listener on a fresh
        /// port and overrides the fixture's proxy until Dispose.
        /// </summary>
        public HttpHelperTests()
        {
            int port = SiteStubs.StubServer.FreePort();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // A background thread, so a listener still blocked in GetContext cannot keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = saved;
            // Closing the listener makes the blocked GetContext throw, which ends the Serve loop
            // through its empty catch.
            listener.Close();
        }

        /// <summary>
        /// Serves requests one at a time until the listener is closed.
        /// </summary>
        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    Uri url = new Uri(ctx.Request.RawUrl.StartsWith("http") ? ctx.Request.RawUrl : "http://" + ctx.Request.Headers["Host"] + ctx.Request.RawUrl);
                    // This is null when the request sent no Cookie header, which the other-domain
                    // check in the redirect test relies on.
                    lastCookie = ctx.Request.Headers["Cookie"];
                    using (var ms = new MemoryStream())
                    {
                        ctx.Request.InputStream.CopyTo(ms);
                        // iso-8859-1 maps each byte to one character, so the raw bytes of the body
                        // survive as a string that tests can compare byte for byte.
                        lastBody = Encoding.GetEncoding("iso-8859-1").GetString(ms.ToArray());
                    }
                    string text = url.Host + url.PathAndQuery;
                    // The login answer sets a cookie for the whole .site.com domain and redirects
                    // to /member, and it still writes a body.
                    if (url.AbsolutePath == "/login")
                    {
                        ctx.Response.Headers.Add("Set-Cookie", "sid=42; domain=.site.com; path=/");
                        ctx.Response.StatusCode = 302;
                        ctx.Response.Headers["Location"] = "/member";
                    }
                    byte[] data = Gb.GetBytes("页面 " + text);
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void RedirectIsFollowedOrReportedAndCookiesGoToEveryHostOfTheDomain()
        {
            var helper = new HttpHelper(Gb);
            // With redirects off, the helper does not fetch /member, yet its Url already reports
            // the Location target resolved against the request URL.
            helper.BrowseModel.Redirect = false;
            string body = helper.DownloadString("http://www.site.com/login");
            Assert.Equal("http://www.site.com/member", helper.Url);
            Assert.Equal("页面 www.site.com/login", body);
            Assert.Equal("sid=42", helper.BrowseModel.Response.Headers["Set-Cookie"].Split(';')[0]);
            Assert.Equal("42", helper.FindCookie("http://img.site.com/", "sid").Value);

            helper.BrowseModel.Redirect = true;
            // With redirects on, the body comes from /member, not from /login.
            Assert.Equal("页面 www.site.com/member", helper.DownloadString("http://www.site.com/login"));
            Assert.Equal("http://www.site.com/member", helper.Url);
            helper.DownloadString("http://img.site.com/pic");
            Assert.Equal("sid=42", lastCookie);
            helper.DownloadString("http://www.other.com/");
            // A host outside .site.com gets no Cookie header at all.
            Assert.Null(lastCookie);
        }

        [Fact]
        public void FormIsPostedInTheSiteCharset()
        {
            var helper = new HttpHelper(Gb);
            var page = new HousePostWebPage();
            page.SetValue("title", "阳光小区 三室");
            // A name containing '&' and a value containing '=' prove that names and values are
            // escaped, not joined raw.
            page.SetValue("a&b", "1=2");
            string body = null;
            helper.PostForm("http://www.site.com/save", page, ref body);
            Assert.Equal("页面 www.site.com/save", body);
            // ParseQueryString with the GB encoding reverses the percent-escaping, so the Chinese
            // title only round-trips if the form was encoded in that charset.
            var form = System.Web.HttpUtility.ParseQueryString(lastBody, Gb);
            Assert.Equal("阳光小区 三室", form["title"]);
            Assert.Equal("1=2", form["a&b"]);
        }

        [Fact]
        public void UploadSendsFieldsAndTheFileBytes()
        {
            var helper = new HttpHelper(Gb);
            HouseImage image = Drive.Examples()[0].AllImages[0];
            var page = new HousePostWebPage();
            page.SetValue("note", "户型图");
            // The file part is sent under the form name "FileName".
            page.AddField(new FileTextField(null, image, "FileName", "image/jpeg"));
            string body = null;
            helper.UploadImages("http://www.site.com/up", null, page, null, ref body);
            Assert.Equal("页面 www.site.com/up", body);
            // The note part holds the GB bytes of its text, compared through the same
            // byte-per-character mapping the listener used.
            Assert.Contains("name=\"note\"\r\n\r\n" + Encoding.GetEncoding("iso-8859-1").GetString(Gb.GetBytes("户型图")) + "\r\n", lastBody);
            // The file part must carry its filename and Content-Type headers, then the file's
            // exact bytes, then CRLF.
            Assert.Contains("name=\"FileName\"; filename=\"plan.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n"
                + Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(image.LocalImage)) + "\r\n", lastBody);
        }

        [Fact]
        public void FailedRequestsGiveEmptyAnswers()
        {
            // Nothing listens on a fresh free port, so every request fails; Dispose still restores
            // the saved proxy.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + SiteStubs.StubServer.FreePort());
            var helper = new HttpHelper(Gb);
            // Failures come back as an empty string or null, not as exceptions.
            Assert.Equal("", helper.DownloadString("http://www.site.com/"));
            Assert.Null(helper.GetImage("12345", null, null));
            string body = null;
            Assert.Equal("", helper.PostForm("http://www.site.com/", new HousePostWebPage(), ref body));
        }
    }
}
