/*
 * The one object through which a publisher talks to its site: a cookie store kept for the
 * publisher's whole life, bodies read and form values encoded in the site's charset, and the
 * address of the last answer. Requests go through the default proxy. A failed request is logged
 * and gives an empty string (an image, null), never an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using HouseClient;
using Openlab.Utils.Html;

namespace Openlab.Utils
{
    /// <summary>
    /// Send reads Redirect when it builds each request and replaces Response whenever an answer
    /// arrives, error statuses included; after a failed request Response still describes the
    /// previous answer.
    /// </summary>
    public class BrowseModel
    {
        /// <summary>Whether 3xx answers are followed.</summary>
        public bool Redirect { get; set; } = true;
        /// <summary>Headers and address of the last answer.</summary>
        public BrowseResponse Response { get; set; }
    }

    public class BrowseResponse
    {
        public WebHeaderCollection Headers { get; set; }
        public Uri ResponseUri { get; set; }
    }

    public class HttpHelper
    {
        /// <summary>
        /// One container serves every request of this instance, so cookies set by earlier answers
        /// or by SetCookie go with later requests.
        /// </summary>
        readonly CookieContainer cookies = new CookieContainer();

        public HttpHelper(Encoding encoding)
        {
            HtmEncoding = encoding;
            BrowseModel = new BrowseModel();
        }

        /// <summary>
        /// Decodes every answer body and encodes form names, values and multipart heads; a change
        /// takes effect on the next call.
        /// </summary>
        public Encoding HtmEncoding { get; set; }
        /// <summary>Address of the last answer; with Redirect off and a 3xx answer, its Location.</summary>
        public string Url { get; private set; }
        public BrowseModel BrowseModel { get; private set; }

        public string DownloadString(string url)
        {
            return DownloadString(url, null);
        }

        public string DownloadString(string url, string referer)
        {
            string body = null;
            string responseUrl = null;
            return DownloadString(url, referer, null, ref body, ref responseUrl);
        }

        public string DownloadString(string url, string referer, Dictionary<string, string> headers, ref string body, ref string responseUrl)
        {
            return DownloadString(ToUri(url), referer, headers, ref body, ref responseUrl);
        }

        public string DownloadString(Uri url, string referer, Dictionary<string, string> headers, ref string body, ref string responseUrl)
        {
            // Url is copied only after Send, so on a failed request body is empty and responseUrl
            // still holds the address of the previous answer.
            body = HtmEncodingString(Send("GET", url, referer, headers, null, null));
            responseUrl = Url;
            return body;
        }

        /// <summary>Posts the page's fields URL-encoded in HtmEncoding.</summary>
        public string PostForm(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, ref string body)
        {
            var sb = new StringBuilder();
            // Fields are joined in PostFields order, with a null value sent as empty: a field
            // named "a b" with no value becomes "a+b=", and non-ASCII text is escaped from its
            // HtmEncoding bytes.
            foreach (TextField field in page.PostFields)
            {
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.Append(HttpUtility.UrlEncode(field.FieldName, HtmEncoding)).Append('=')
                  .Append(HttpUtility.UrlEncode(field.FieldValue ?? string.Empty, HtmEncoding));
            }
            // UrlEncode output is pure ASCII, so the ASCII bytes lose nothing.
            body = HtmEncodingString(Send("POST", ToUri(url), referer, headers, "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(sb.ToString())));
            return body;
        }

        public string PostForm(string url, HousePostWebPage page, ref string body)
        {
            return PostForm(url, null, page, null, ref body);
        }

        /// <summary>Posts the page as multipart/form-data; its FileTextFields go as files.</summary>
        public string UploadImages(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, ref string body)
        {
            // The boundary is the current tick count in hex after ten dashes; a tick count of 255
            // would give "----------ff".
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            byte[] data;
            try
            {
                using (var ms = new MemoryStream())
                {
                    foreach (TextField field in page.PostFields)
                    {
                        var file = field as FileTextField;
                        // Each part starts with a boundary line and the field name; a
                        // FileTextField adds the file name of its local image and its own
                        // ContentType.
                        string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.FieldName + "\"";
                        head += file == null ? "\r\n\r\n"
                            : "; filename=\"" + Path.GetFileName(file.Image.LocalImage) + "\"\r\nContent-Type: " + file.ContentType + "\r\n\r\n";
                        Write(ms, HtmEncoding.GetBytes(head));
                        // The image file is read whole; a missing or unreadable file throws into
                        // the catch below, so nothing is sent and body comes back empty.
                        Write(ms, file == null ? HtmEncoding.GetBytes(field.FieldValue ?? string.Empty) : File.ReadAllBytes(file.Image.LocalImage));
                        Write(ms, Encoding.ASCII.GetBytes("\r\n"));
                    }
                    // The closing delimiter adds two dashes after the boundary and ends the body.
                    Write(ms, Encoding.ASCII.GetBytes("--" + boundary + "--\r\n"));
                    data = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("HttpHelper.UploadImages " + url, ex);
                body = string.Empty;
                return body;
            }
            body = HtmEncodingString(Send("POST", ToUri(url), referer, headers, "multipart/form-data; boundary=" + boundary, data));
            return body;
        }

        public Image GetImage(string url, string referer, Dictionary<string, string> headers)
        {
            byte[] data = Send("GET", ToUri(url), referer, headers, null, null);
            try
            {
                // Null comes back for a failed request, an empty body or bytes that are not an
                // image. The MemoryStream is not disposed because System.Drawing needs the stream
                // open for as long as the Image made from it is used.
                return data == null || data.Length == 0 ? null : Image.FromStream(new MemoryStream(data));
            }
            catch (Exception ex)
            {
                LogManager.Error("HttpHelper.GetImage " + url, ex);
                return null;
            }
        }

        public Cookie FindCookie(string url, string name)
        {
            // Unlike the request methods, an invalid url throws here; a cookie not stored for that
            // address gives null.
            return cookies.GetCookies(new Uri(url))[name];
        }

        public void SetCookie(Cookie cookie)
        {
            cookies.Add(cookie);
        }

        public void SetCookie(string path, string domain, string name, string value)
        {
            cookies.Add(new Cookie(name, value, path, domain));
        }

        /// <summary>The cookies of a Set-Cookie header; those without a domain get defaultDomain.</summary>
        public CookieCollection GetCookiesFromReponseHeadEx(string setCookieHeader, string defaultDomain)
        {
            // The header is parsed in a separate container, so nothing reaches this instance's
            // cookie store; to keep the cookies, pass each to SetCookie.
            var jar = new CookieContainer();
            var result = new CookieCollection();
            if (string.IsNullOrEmpty(setCookieHeader) || string.IsNullOrEmpty(defaultDomain))
            {
                return result;
            }
            try
            {
                // A leading dot is dropped to form the host of the address. A CookieException is
                // logged, not thrown, and the method still returns what the container then holds.
                jar.SetCookies(new Uri("http://" + defaultDomain.TrimStart('.') + "/"), setCookieHeader);
            }
            catch (CookieException ex)
            {
                LogManager.Error("HttpHelper.GetCookiesFromReponseHeadEx " + setCookieHeader, ex);
            }
            result.Add(jar.GetCookies(new Uri("http://" + defaultDomain.TrimStart('.') + "/")));
            return result;
        }

        string HtmEncodingString(byte[] data)
        {
            // A failed request and an empty body both give an empty string, so the two cannot be
            // told apart here.
            return data == null ? string.Empty : HtmEncoding.GetString(data);
        }

        static Uri ToUri(string url)
        {
            Uri uri;
            // A relative or malformed url gives null, which Send logs and answers with null
            // without sending anything.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri : null;
        }

        static void Write(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>The answer's body, or null when the request failed.</summary>
        byte[] Send(string method, Uri url, string referer, Dictionary<string, string> headers, string contentType, byte[] data)
        {
            if (url == null)
            {
                LogManager.Error("HttpHelper: no valid url for " + method);
                return null;
            }
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.CookieContainer = cookies;
                // Read per request, so switching Redirect affects only later calls.
                request.AllowAutoRedirect = BrowseModel.Redirect;
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)";
                // Sixty seconds; a timeout is a WebException with no response, so it ends in the
                // outer catch and gives null.
                request.Timeout = 60000;
                if (!string.IsNullOrEmpty(referer))
                {
                    request.Referer = referer;
                }
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        // Content-Type cannot be set through the Headers collection of
                        // HttpWebRequest, so it goes to the property; other restricted names, such
                        // as User-Agent or Referer, would throw there and fail the whole request,
                        // so they must not be passed in headers.
                        if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            request.ContentType = header.Value;
                        }
                        else
                        {
                            request.Headers[header.Key] = header.Value;
                        }
                    }
                }
                if (data != null)
                {
                    // For a body, the contentType argument overwrites any Content-Type from
                    // headers, so that header only counts on a GET.
                    request.ContentType = contentType;
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    // A 4xx or 5xx answer arrives as a WebException carrying the response; it is
                    // read like any other, so error pages come back as bodies. Only failures with
                    // no response, such as name lookup errors, are rethrown.
                    response = ex.Response as HttpWebResponse;
                    if (response == null)
                    {
                        throw;
                    }
                }
                using (response)
                using (var ms = new MemoryStream())
                {
                    BrowseModel.Response = new BrowseResponse { Headers = response.Headers, ResponseUri = response.ResponseUri };
                    Url = response.ResponseUri.ToString();
                    int status = (int)response.StatusCode;
                    // With Redirect off, a 3xx answer is returned as is and its ResponseUri is the
                    // requested address, so Url is moved to Location resolved against the request:
                    // asking for /a/b.asp and getting Location usermain.asp gives /a/usermain.asp
                    // on the same host.
                    if (status >= 300 && status < 400 && response.Headers["Location"] != null)
                    {
                        Url = new Uri(url, response.Headers["Location"]).ToString();
                    }
                    // The whole body is buffered in memory before the response is closed.
                    response.GetResponseStream().CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("HttpHelper " + method + " " + url, ex);
                return null;
            }
        }
    }
}
