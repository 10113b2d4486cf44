/*
 * Automates one site's member area: LoginProc loads the login page, fills in the username and
 * password and, when a captcha is needed, asks the user for it. The user's answer returns through
 * InputImageCodeCallback, which goes to LoginHandler before login and to SubmitForm after it.
 * PostHouseData opens the sale or rent form, and WriteForm looks up the community through
 * GetAreaInfo, uploads photos, fills each table row by its label text and then submits. The
 * current form page (curPage), the chosen community (curAreaInfo) and the captcha field name
 * (imgInputName) are shared between these steps, so the steps must run in this order. SubmitForm
 * ends the item with the new listing's link, logs in again when the session has lapsed, or hands
 * over to the base class's next-item handling.
 */
namespace HouseClient
{
    using Openlab.Utils.Html;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Web;

    /// <summary>
    /// Each site-specific step ends by calling one of the base class's continuations:
    /// LoginCallback, DoNext, PostNext or ItemPostStop.
    /// </summary>
    public class XJFcdbzPost : HousePostBase
    {
        private const string baseUrl = "http://www.fcdbz.com/member/";
        /// <summary>
        /// Holds the parsed success page from the last submit in SubmitForm.
        /// </summary>
        private HtmlDocument curDoc = null;
        /// <summary>
        /// Holds the autocomplete entry matched by GetAreaInfo, or null when nothing matched.
        /// WriteForm then falls back to the house data's own text.
        /// </summary>
        private FCDBZAreaInfo curAreaInfo = null;
        /// <summary>
        /// The form currently being filled. It is the login form during LoginProc/LoginHandler and
        /// the listing form during WriteForm/SubmitForm, so a captcha answer is always written into
        /// whichever form was loaded last.
        /// </summary>
        private HousePostWebPage curPage = null;
        /// <summary>
        /// Name of the captcha input found on the current form. Null or empty means the form has no
        /// captcha and is submitted without asking the user.
        /// </summary>
        private string imgInputName = null;
        private string loginUrl = "http://www.fcdbz.com/member/LoginAloneInput.jspx";
        /// <summary>
        /// Accepts only 3 to 5 word characters. For example "ab12" passes, while "ab" or "ab-12" is
        /// rejected before anything is posted.
        /// </summary>
        private Regex _regImageCode = new Regex("^\\w{3,5}$");
        private string releaseOne = "http://www.fcdbz.com/member/ReleaseOne.jspx";
        private string rentUrl = "http://www.fcdbz.com/member/ReleaseFour.jspx?releaseType=3&propType=291";
        private string sellUrl = "http://www.fcdbz.com/member/memberSaleInfoNum.jspx?propType=291";
        /// <summary>
        /// Prefix for log entries, so each error log names the method that wrote it.
        /// </summary>
        private string Tag = "XJFcdbzPost.";

        /// <summary>
        /// UTF-8 is passed to the base class as the page encoding used for this site.
        /// </summary>
        public XJFcdbzPost() : base(Encoding.UTF8)
        {
        }

        public override bool CheckLogin()
        {
            // Logged in means the sale form page can be loaded and shows the listing-title label.
            // PostHouseData checks for the same label.
            return base.CheckLogin(this.sellUrl, "房源标题：");
        }

        /// <summary>
        /// Asks the site's autocomplete service about the house's community name and keeps the
        /// first entry whose name and region fit the house data. On an empty response, missing
        /// "data" or no match, curAreaInfo stays null.
        /// </summary>
        private void GetAreaInfo()
        {
            this.curAreaInfo = null;
            // The community name is URL-encoded three times in the page encoding. The random
            // timestamp makes every request URL different.
            string baseUri = HousePostBase.GetContextUrl(base.CurUrl, "/fcdbz/houseInfo/ajax/autoComplete.do?q=&limit=30&timestamp=" + base._ran.Next().ToString() + "&key=" + HttpUtility.UrlEncode(HttpUtility.UrlEncode(HttpUtility.UrlEncode(this.CurrentHouseData.AreaName, base.PostHelper.HtmEncoding), base.PostHelper.HtmEncoding), base.PostHelper.HtmEncoding));
            Uri uri = new Uri(baseUri, true);
            string source = null;
            string responseUri = null;
            Encoding htmEncoding = base.PostHelper.HtmEncoding;
            // The JSON reply is read as UTF-8 whatever the page encoding is. The previous encoding
            // is put back right after the download, so later form posts are unaffected.
            base.PostHelper.HtmEncoding = Encoding.UTF8;
            base.PostHelper.DownloadString(uri, base.CurUrl, null, ref source, ref responseUri);
            base.PostHelper.HtmEncoding = htmEncoding;
            if (!string.IsNullOrEmpty(source))
            {
                Hashtable reply = JSON.JsonDecode(source) as Hashtable;
                if ((reply != null) && (reply["data"] != null))
                {
                    ArrayList entries = reply["data"] as ArrayList;
                    if ((entries != null) && (entries.Count > 0))
                    {
                        List<FCDBZAreaInfo> areaInfos = new List<FCDBZAreaInfo>();
                        foreach (object obj in entries)
                        {
                            Hashtable entry = obj as Hashtable;
                            // Entries with four or fewer keys are skipped. Only fuller entries are
                            // read, since all five keys below are dereferenced.
                            if (entry.Count > 4)
                            {
                                FCDBZAreaInfo item = new FCDBZAreaInfo();
                                item.address = entry["address"].ToString();
                                item.regionId = entry["regionId"].ToString();
                                item.pathId = entry["pathId"].ToString();
                                item.name = entry["name"].ToString();
                                item.region = entry["region"].ToString();
                                areaInfos.Add(item);
                                // First pass: the name must equal the community name exactly, and
                                // the house's Wymc must pass ContainsString with the entry's
                                // region. The first such entry wins and the loop stops.
                                if ((item.name == this.CurrentHouseData.AreaName) && CrawlHelper.ContainsString(this.CurrentHouseData.Wymc, item.region))
                                {
                                    this.curAreaInfo = item;
                                    break;
                                }
                            }
                        }
                        // Second pass over the collected entries loosens the name test from
                        // equality to ContainsString. The region test stays the same, and again
                        // the first hit wins.
                        if (this.curAreaInfo == null)
                        {
                            foreach (FCDBZAreaInfo info in areaInfos)
                            {
                                if (CrawlHelper.ContainsString(info.name, this.CurrentHouseData.AreaName) && CrawlHelper.ContainsString(this.CurrentHouseData.Wymc, info.region))
                                {
                                    this.curAreaInfo = info;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the number of months paid at once to the site's payment radio labels (yearly,
        /// half-yearly, quarterly, monthly). For example, PayNum 12 or more gives yearly, 6 to 11
        /// half-yearly, 3 to 5 quarterly (4 gives quarterly), and anything lower, including 0,
        /// gives monthly.
        /// </summary>
        private string GetPayType()
        {
            HousePayment payment = this.CurrentHouseData.RentData.Payment;
            if (payment.PayNum >= 12)
            {
                return "年付";
            }
            if (payment.PayNum >= 6)
            {
                return "半年付";
            }
            if (payment.PayNum >= 3)
            {
                return "季付";
            }
            return "月付";
        }

        /// <summary>
        /// Copies the cookies from the last response's Set-Cookie header into the helper's cookie
        /// store. Each cookie's domain is rewritten to ".fcdbz.com", so cookies set by one host are
        /// sent to the site's other hosts as well.
        /// </summary>
        protected void GetLoginCookie()
        {
            foreach (Cookie current in base.PostHelper.GetCookiesFromReponseHeadEx(base.PostHelper.BrowseModel.Response.Headers["Set-Cookie"], base.PostHelper.BrowseModel.Response.ResponseUri.Host))
            {
                current.Domain = ".fcdbz.com";
                Cookie cookie = base.PostHelper.FindCookie("http://www.fcdbz.com", current.Name);
                // A cookie not yet known is added with path "/". A known one only has its
                // value replaced, so its other settings stay as they were.
                if (cookie == null)
                {
                    base.PostHelper.SetCookie(new Cookie(current.Name, current.Value, "/", current.Domain));
                }
                else
                {
                    cookie.Value = current.Value;
                }
            }
        }

        /// <summary>
        /// Turns room and living-room counts into the site's house-type option text. Any
        /// living-room count other than 1 counts as two, so 2 rooms with 3 living rooms gives the
        /// two-room, two-living-room text. 4 rooms always gives the four-room text, and 0 or 5+
        /// rooms gives the "unlimited" option.
        /// </summary>
        private string HouseTypeToUpper(HouseType type)
        {
            if (type.RoomCount == 1)
            {
                return "一室";
            }
            if (type.RoomCount == 2)
            {
                if (type.OfficeCount == 1)
                {
                    return "二室一厅";
                }
                return "二室二厅";
            }
            if (type.RoomCount == 3)
            {
                if (type.OfficeCount == 1)
                {
                    return "三室一厅";
                }
                return "三室二厅";
            }
            if (type.RoomCount == 4)
            {
                return "四室二厅";
            }
            return "不限";
        }

        /// <summary>
        /// Entry point for the user's captcha answer. Whether the answer belongs to login or to the
        /// listing form is decided by the base class's _isLogin flag.
        /// </summary>
        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            if (this._regImageCode.IsMatch(imageCode.Trim()))
            {
                // The callback is stored so that LoginHandler or SubmitForm can report the outcome
                // later. Each of them clears it after using it once.
                base.InputImageCodeCallbackHandler = callback;
                if (!base._isLogin)
                {
                    // The code is upper-cased before being put into the form. For example "ab1c"
                    // is sent as "AB1C".
                    this.LoginHandler(imageCode.Trim().ToUpper());
                }
                else
                {
                    this.SubmitForm(imageCode.Trim().ToUpper());
                }
            }
            else
            {
                // A badly formed code is rejected at once with a format message, and nothing is
                // posted.
                callback(false, "验证码格式不对");
            }
        }

        /// <summary>
        /// Posts the login form and decides between success, a wrong captcha and another failure.
        /// The result is reported through the stored captcha callback, if any, and through
        /// LoginCallback.
        /// </summary>
        private void LoginHandler(string imgCode)
        {
            if (!string.IsNullOrEmpty(imgCode))
            {
                // An empty code means LoginProc found no captcha to ask for, so the field is left
                // as the page gave it.
                this.curPage.GetFieldByName(this.imgInputName).FieldValue = imgCode;
            }
            string postUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
            postUrl = HousePostBase.GetContextUrl(base.CurUrl, postUrl);
            string source = null;
            // These two cookies are set on the site's domain before the login post, so they are
            // sent with it.
            base.PostHelper.SetCookie("/", ".fcdbz.com", "cck_count", "0");
            base.PostHelper.SetCookie("/", ".fcdbz.com", "cck_lasttime", "1381057873241");
            // Redirects are turned off only for this post, so the login response itself is read.
            // They are turned back on right after, for every later request.
            base.PostHelper.BrowseModel.Redirect = false;
            base.PostHelper.PostForm(postUrl, base.CurUrl, this.curPage, null, ref source);
            base.PostHelper.BrowseModel.Redirect = true;
            string responseResult = source;
            // An empty body still counts as an answer when the helper's current URL points at the
            // member frame page. Any other empty response goes to DoNext.
            if (!string.IsNullOrEmpty(source) || (string.IsNullOrEmpty(source) && (base.PostHelper.Url.IndexOf("http://www.fcdbz.com/member/LoginFrameIndex") > -1)))
            {
                this.GetLoginCookie();
                // The page at the helper's current URL is loaded again with the login page as
                // referer. Finding the member-center heading there is the only sign of success.
                source = base.PostHelper.DownloadString(base.PostHelper.Url, this.loginUrl);
                if (source.Contains("会员中心首页"))
                {
                    if (base.InputImageCodeCallbackHandler != null)
                    {
                        base.InputImageCodeCallbackHandler(true, string.Empty);
                        base.InputImageCodeCallbackHandler = null;
                    }
                    base.LoginCallback(true, string.Empty);
                }
                else
                {
                    // On failure, the error text is looked for first in a red-styled span inside
                    // the page's "oThemes" parameter value, then in the "errcontent" element of
                    // the raw post response, and last falls back to the generic form error.
                    string pageContent = HouseHelper.Instance.GetValueByParamName(source, "oThemes", string.Empty);
                    HtmlDocument document = HtmlDocument.Create(pageContent);
                    string errorMsg = null;
                    foreach (HtmlElement element in document.GetElementsByTagName("span"))
                    {
                        if (CrawlHelper.ContainsString(element.GetAttributeString("style", string.Empty), "red"))
                        {
                            errorMsg = element.Text;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(errorMsg))
                    {
                        document = HtmlDocument.Create(responseResult);
                        HtmlElement elementById = document.GetElementById("errcontent");
                        if (elementById != null)
                        {
                            errorMsg = elementById.Text.Trim();
                        }
                        if (string.IsNullOrEmpty(errorMsg))
                        {
                            errorMsg = StringResource.FormError;
                        }
                    }
                    // A message that mentions the captcha is treated as a wrong code. An open
                    // captcha dialog gets a failure so the user can try again; without a dialog
                    // the item is skipped through PostNext.
                    if (errorMsg.IndexOf("验证码") > -1)
                    {
                        if (base.InputImageCodeCallbackHandler != null)
                        {
                            base.InputImageCodeCallbackHandler(false, "验证码错误");
                            base.InputImageCodeCallbackHandler = null;
                        }
                        else
                        {
                            base.PostNext("验证码错误");
                        }
                    }
                    else
                    {
                        LogManager.Error(this.Tag + "LoginHandler:" + source);
                        if (base.InputImageCodeCallbackHandler != null)
                        {
                            // For other failures the dialog is closed as a success so it stops
                            // waiting. The real error goes to LoginCallback.
                            base.InputImageCodeCallbackHandler(true, string.Empty);
                            base.InputImageCodeCallbackHandler = null;
                        }
                        base.LoginCallback(false, errorMsg);
                    }
                }
            }
            else
            {
                base.DoNext();
            }
        }

        /// <summary>
        /// Loads the login page and fills it in. It then either asks the user for the captcha,
        /// which continues in InputImageCodeCallback, or posts the form straight away through
        /// LoginHandler.
        /// </summary>
        protected override void LoginProc()
        {
            base.CurUrl = this.loginUrl;
            string data = base.PostHelper.DownloadString(base.CurUrl);
            // The page must be non-empty and contain the login text. Otherwise any non-empty body
            // is logged and the item goes to DoNext.
            if (!string.IsNullOrEmpty(data) && data.Contains("登录"))
            {
                // Cookies from the login page response are stored before the form is posted, so
                // the post carries them.
                this.GetLoginCookie();
                this.curPage = HousePostWebPage.Create(data);
                // Fields are found by the label text of their <p> row rather than by input names.
                // Spaces and non-breaking spaces are removed first, so labels written with padding
                // still match.
                foreach (HtmlElement element in this.curPage.Form.GetElementsByTagName("p"))
                {
                    string text = element.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Replace(" ", "").Replace("\u00A0\u00A0", "").Replace("\u00A0", "");
                        if (text.Contains("用户名"))
                        {
                            List<HtmlElement> elements = element.GetElementsByTagName("input");
                            // The first input in the matching row gets the value; any other input
                            // in that row is left alone.
                            this.curPage.SetFieldValue(elements[0], base.CurrentSiteUser.UserName);
                        }
                        else if (text.Contains("密码"))
                        {
                            List<HtmlElement> elements = element.GetElementsByTagName("input");
                            this.curPage.SetFieldValue(elements[0], base.CurrentSiteUser.Password);
                        }
                        else if (text.Contains("验证码"))
                        {
                            // Only the captcha field's name is remembered here. Its value is
                            // filled in later by LoginHandler.
                            List<HtmlElement> elements = element.GetElementsByTagName("input");
                            TextField field = this.curPage.GetFieldByHtmlElement(elements[0]);
                            this.imgInputName = field.FieldName;
                        }
                    }
                }
                bool needCode = true;
                // A hidden "needCode" field with the exact value "false" turns the captcha off,
                // even when a captcha row exists.
                TextField needCodeField = this.curPage.GetFieldByName("needCode");
                if ((needCodeField != null) && (needCodeField.FieldValue == "false"))
                {
                    needCode = false;
                }
                TextField autoField = this.curPage.GetFieldByName("auto");
                if (autoField != null)
                {
                    // The "auto" checkbox, when present, is always ticked.
                    autoField.Checked = true;
                }
                if (needCode && !string.IsNullOrEmpty(this.imgInputName))
                {
                    // The captcha image is fetched now and shown with a login prompt. The login
                    // only continues when the user answers.
                    base.UserInputImageCode(new InputImageCodeArgs(this, this.ReGetImageCode(), "请输入登录验证码"));
                }
                else
                {
                    this.LoginHandler(string.Empty);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(data))
                {
                    LogManager.Error(this.Tag + "LoginProc:" + data);
                }
                base.DoNext();
            }
        }

        public override Image ReGetImageCode()
        {
            // The random query value makes every captcha request a new URL. The path is resolved
            // against CurUrl, which is also sent as referer.
            string url = HousePostBase.GetContextUrl(base.CurUrl, "/CheckCode.svl?d=" + base._ran.Next().ToString());
            return base.PostHelper.GetImage(url, base.CurUrl, null);
        }

        /// <summary>
        /// Callback form of the same fetch. It runs synchronously on the calling thread.
        /// </summary>
        public override void ReGetImageCode(Action<Image> callback)
        {
            callback(this.ReGetImageCode());
        }

        /// <summary>
        /// Total repaid over the principal for a loan of n monthly instalments at the monthly
        /// rate r: n·r·(1+r)^n / ((1+r)^n - 1), about 1.7964.
        /// </summary>
        private double ratio()
        {
            double months = 240.0;
            double monthlyRate = 0.005458333333333333;
            return ((months * monthlyRate * Power(1.0 + monthlyRate, months)) / (Power(1.0 + monthlyRate, months) - 1.0));
        }

        /// <summary>
        /// Multiplies s into 1.0 a total of ceil(n) times. For whole n ≥ 0 that is s^n:
        /// Power(2, 3) gives 8, and n ≤ 0 gives 1.
        /// </summary>
        private double Power(double s, double n)
        {
            double result = 1.0;
            for (int i = 0; i < n; i++)
            {
                result *= s;
            }
            return result;
        }

        /// <summary>
        /// Opens the sale or rent form page, depending on the house's data type. A page showing the
        /// listing-title label goes on to WriteForm.
        /// </summary>
        protected override void PostHouseData()
        {
            string url = (this.CurrentHouseData.DataType == HouseDataType.Rent) ? this.rentUrl : this.sellUrl;
            base.CurUrl = url;
            string source = base.PostHelper.DownloadString(url, url);
            if (string.IsNullOrEmpty(source))
            {
                base.DoNext();
            }
            else if (source.Contains("房源标题："))
            {
                // The listing form is the form at index 2 of the page, not the first form.
                string formhtml = HousePostWebPage.GetFormHtmlByIndex(source, 2);
                this.curPage = HousePostWebPage.Create(formhtml);
                this.WriteForm();
            }
            else
            {
                LogManager.Error(this.Tag + "PostHouseData:" + source);
                HtmlDocument document = HtmlDocument.Create(source);
                string msg = StringResource.FormError;
                HtmlElement elementById = document.GetElementById("errcontent");
                if (elementById != null)
                {
                    msg = elementById.Text.Trim();
                }
                // The page's "errcontent" text, or the generic form error, is passed on as the
                // reason for skipping this item.
                base.PostNext(msg);
            }
        }

        /// <summary>
        /// Posts the filled listing form and sorts the response by the text it contains.
        /// </summary>
        private void SubmitForm(string imageCode)
        {
            if (!string.IsNullOrEmpty(imageCode))
            {
                this.curPage.GetFieldByName(this.imgInputName).FieldValue = imageCode;
            }
            string source = null;
            string postUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
            postUrl = HousePostBase.GetContextUrl(base.CurUrl, postUrl);
            base.PostHelper.PostForm(postUrl, base.CurUrl, this.curPage, null, ref source);
            // On a wrong captcha only the dialog is told. curPage is kept, so a new code entered
            // by the user comes back here through InputImageCodeCallback.
            if (source.Contains("验证码错误"))
            {
                if (base.InputImageCodeCallbackHandler != null)
                {
                    base.InputImageCodeCallbackHandler(false, "验证码错误");
                    base.InputImageCodeCallbackHandler = null;
                }
            }
            else if (source.Contains("发布成功"))
            {
                string viewUrl = string.Empty;
                this.curDoc = HtmlDocument.Create(source);
                foreach (HtmlElement element in this.curDoc.GetElementsByTagName("a"))
                {
                    // The listing's link is the href of the first anchor whose text is "view
                    // listing" or "view info". If none matches, the link stays empty.
                    if (!string.IsNullOrEmpty(element.Text) && (element.Text.Contains("查看房源") || element.Text.Contains("查看信息")))
                    {
                        viewUrl = element.GetAttributeString("href", string.Empty);
                        break;
                    }
                }
                if (base.InputImageCodeCallbackHandler != null)
                {
                    base.InputImageCodeCallbackHandler(true, string.Empty);
                    base.InputImageCodeCallbackHandler = null;
                }
                // The member list page for sale or rent listings is requested after a successful
                // post.
                string listUrl = (this.CurrentHouseData.DataType == HouseDataType.Sell) ? "/member/second/sale/Com_list.do" : "/member/second/let/Com_list.do";
                listUrl = HousePostBase.GetContextUrl(base.CurUrl, listUrl);
                source = base.PostHelper.DownloadString(listUrl);
                string idSub = HouseIdHelper.Substring(viewUrl, '/', '.');
                // The item is finished as a success with the link made absolute against CurUrl.
                // The id is cut from the href with HouseIdHelper using '/' and '.' as bounds.
                base.ItemPostStop(HousePostStatus.Create(true, HousePostBase.GetContextUrl(base.CurUrl, viewUrl), idSub));
            }
            else if (source.Contains("用户登录"))
            {
                if (base.InputImageCodeCallbackHandler != null)
                {
                    base.InputImageCodeCallbackHandler(true, string.Empty);
                    base.InputImageCodeCallbackHandler = null;
                }
                // A login page means the session was lost. LoginCallback is replaced so that a
                // successful login reloads the form through PostHouseData, and a failed one skips
                // the item with the login message.
                base.LoginCallback = delegate(bool login, string msg)
                {
                    if (login)
                    {
                        this.PostHouseData();
                    }
                    else
                    {
                        base.PostNext(msg);
                    }
                };
                this.LoginProc();
            }
            else
            {
                LogManager.Error(this.Tag + "SubmitForm:" + source);
                base.DoNext();
            }
        }

        /// <summary>
        /// Uploads at most the first six images, one request each, with the same fixed form
        /// parameters.
        /// </summary>
        private void UploadImages()
        {
            List<HouseImage> allImages = this.CurrentHouseData.AllImages;
            if (allImages.Count > 6)
            {
                allImages = allImages.GetRange(0, 6);
            }
            Dictionary<string, string> parames = new Dictionary<string, string>();
            parames["zoom"] = "true";
            parames["zoomWidth"] = "800";
            parames["zoomHeight"] = "600";
            parames["uploadNum"] = "1";
            parames["oldFileName"] = "";
            parames["fixedIndex"] = "1";
            // uploadRuleId is copied from the listing form, so curPage must already hold that form
            // before this runs.
            parames["uploadRuleId"] = this.curPage.GetFieldByName("uploadRuleId").FieldValue;
            parames["touxiang"] = "";
            string postUrl = HousePostBase.GetContextUrl(base.CurUrl, "/member/core/common/UploadImg.do");
            foreach (HouseImage image in allImages)
            {
                string reply = base.UploadImage(image, parames, null, postUrl, base.CurUrl, "uploadFile", "image/jpeg");
                string imagePath = null;
                // The upload reply is cut between "').value='" and the next quote. A reply without
                // that pattern is ignored.
                if (CrawlHelper.TrySubString(reply, "').value='", "'", ref imagePath))
                {
                    TextField attachmentField = this.curPage.GetFieldByName("secondHouseSale.attachmenta");
                    // Only the first value found is kept in "secondHouseSale.attachmenta". Later
                    // uploads never overwrite it, and neither does a value the form already had.
                    if ((attachmentField == null) || string.IsNullOrEmpty(attachmentField.FieldValue))
                    {
                        this.curPage.SetValue("secondHouseSale.attachmenta", imagePath);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the listing form, then either asks for the captcha or submits at once. Rows are
        /// matched by their label text in else-if order, so an earlier, shorter label wins over a
        /// later one in the same row.
        /// </summary>
        private void WriteForm()
        {
            // Cleared so the captcha field name left over from the login form is not reused. A
            // name is set again only if a captcha row is found below.
            this.imgInputName = null;
            this.GetAreaInfo();
            // Images are uploaded before the rows are filled, after GetAreaInfo.
            this.UploadImages();
            if (this.curAreaInfo != null)
            {
                // The "path" field takes the matched community's pathId, or is emptied when no
                // community matched.
                this.curPage.SetValue("path", this.curAreaInfo.pathId);
            }
            else
            {
                this.curPage.SetValue("path", "");
            }
            foreach (HtmlElement element in this.curPage.Form.GetElementsByTagName("tr"))
            {
                string text = element.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    // "标题：" also matches the longer listing-title label. The title is cut to 25
                    // characters.
                    if (text.Contains("标题："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(this.CurrentHouseData.Title, 25));
                    }
                    else if (text.Contains("出租方式："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The radio is picked by the text that follows it: "whole" for a
                        // whole-unit rent, otherwise "shared".
                        this.curPage.SelectRadioByNextText(elements[0], (this.CurrentHouseData.RentData.RentType == RentType.Whole) ? "整" : "合", 0);
                    }
                    else if (text.Contains("特色: "))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        if (!string.IsNullOrEmpty(this.CurrentHouseData.Traffic))
                        {
                            // Traffic is split on commas into numbered fields. For example "a,b,c"
                            // sets tag1=a, tag2=b, tag3=c, with no limit on the count.
                            string[] tags = this.CurrentHouseData.Traffic.Trim().Split(new char[] { ',' });
                            int i = 0;
                            foreach (string tag in tags)
                            {
                                i++;
                                this.curPage.SetValue("tag" + i.ToString(), tag);
                            }
                        }
                    }
                    else if (text.Contains("详细地址："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        // With a matched community, the region select gets its regionId and the
                        // address input its address. Without one, the region is chosen by the Wymc
                        // text and the house's own address is cut to 25 characters.
                        if (this.curAreaInfo != null)
                        {
                            this.curPage.SetFieldValue(elements[0], this.curAreaInfo.regionId);
                            elements = element.GetElementsByTagName("input");
                            this.curPage.SetFieldValue(elements[0], this.curAreaInfo.address);
                        }
                        else
                        {
                            this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.Wymc, 1);
                            elements = element.GetElementsByTagName("input");
                            this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(this.CurrentHouseData.Address, 25));
                        }
                        if (this.CurrentHouseData.DataType == HouseDataType.Sell)
                        {
                            this.curPage.SetValue("secondHouseSale.sysEmumTypeByBusinessArea.id", "2420");
                        }
                    }
                    else if (text.Contains("年代："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.HouseAge.ToString());
                        elements = element.GetElementsByTagName("select");
                        // The four selects are filled only when the row has more than three
                        // selects. Otherwise only the year input is set.
                        if (elements.Count > 3)
                        {
                            this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.SubTypeName, 1);
                            this.curPage.SetSelectByText(elements[1], this.CurrentHouseData.ShortGanjiFitmentType, 2);
                            this.curPage.SetSelectByText(elements[2], this.CurrentHouseData.HouseOri, 1);
                            this.curPage.SetSelectByText(elements[3], this.CurrentHouseData.Jzjg, 1);
                        }
                    }
                    else if (text.Contains("小区名称："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        string areaName = (this.curAreaInfo != null) ? this.curAreaInfo.name : CrawlHelper.SubString(this.CurrentHouseData.AreaName, 25);
                        this.curPage.SetFieldValue(elements[0], areaName);
                    }
                    else if (text.Contains("物业类型："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SelectRadioByNextText(elements[0], this.CurrentHouseData.SubTypeName, 1);
                    }
                    else if (text.Contains("首付:"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The first input gets 30% of the price, cut to an integer: price 100
                        // gives 30.
                        this.curPage.SetFieldValue(elements[0], ((int)(this.CurrentHouseData.Price * 0.3)).ToString());
                        double loan = (this.CurrentHouseData.Price * 0.7) * 10000.0;
                        // The second input gets 70% of the price, times 10000 and times ratio(),
                        // divided by 240. For price 100: 700000 × 1.7964 / 240 ≈ 5239.6, which
                        // the int cast cuts to 5239.
                        int monthPay = (int)((loan * this.ratio()) / 240.0);
                        this.curPage.SetFieldValue(elements[1], monthPay.ToString());
                    }
                    else if (text.Contains("楼层："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // This row holds three inputs in a fixed order: area, the floor, then the
                        // number of floors. A fourth value, the house type, goes into the row's
                        // first select.
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.BuildArea.ToString());
                        this.curPage.SetFieldValue(elements[1], this.CurrentHouseData.HouseFloor.ProFloor.ToString());
                        this.curPage.SetFieldValue(elements[2], this.CurrentHouseData.HouseFloor.FloorNum.ToString());
                        elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.HouseTypeToUpper(this.CurrentHouseData.HouseType), 1);
                    }
                    else if (text.Contains("户型："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.HouseTypeToUpper(this.CurrentHouseData.HouseType), 1);
                        elements = element.GetElementsByTagName("input");
                        if (elements.Count > 0)
                        {
                            this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.BuildArea.ToString());
                        }
                    }
                    else if (text.Contains("商圈："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        // Both selects in this row are always set to the "unlimited" option,
                        // whatever the house data says.
                        this.curPage.SetSelectByText(elements[0], "不限", 0);
                        this.curPage.SetSelectByText(elements[1], "不限", 0);
                    }
                    else if (text.Contains("面积："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.BuildArea.ToString());
                        if (this.CurrentHouseData.DataType == HouseDataType.Sell)
                        {
                            this.curPage.SetValue("secondHouseSale.totalPrice", this.CurrentHouseData.Price.ToString());
                        }
                    }
                    else if (text.Contains("建筑类型："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.HouseAgeShort.ToString());
                        elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.JZWX, 1);
                    }
                    else if (text.Contains("金："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The rent is set by field name, "houseLet.rent", rather than through the
                        // row's inputs.
                        this.curPage.SetValue("houseLet.rent", this.CurrentHouseData.Price.ToString());
                    }
                    else if (text.Contains("总价："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.Price.ToString());
                        // The price goes into the second input only when the row has more than two
                        // inputs.
                        if (elements.Count > 2)
                        {
                            this.curPage.SetFieldValue(elements[1], this.CurrentHouseData.Price.ToString());
                        }
                    }
                    else if (text.Contains("朝向："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SelectRadioByNextText(elements[0], this.CurrentHouseData.HouseOri, 1);
                    }
                    else if (text.Contains("设施：") || text.Contains("设备："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The first checkbox group is ticked from the rent data's HouseHave
                        // values. Villas, shops and offices also tick the second group by parent
                        // text from their own lists.
                        this.curPage.SelectedCheckboxByValues(elements[0], this.CurrentHouseData.RentData.HouseHave);
                        if (this.CurrentHouseData.SubType == HouseDataSubType.Villa)
                        {
                            this.curPage.SelectedCheckboxByParentText(elements[1], this.CurrentHouseData.VillaData.HaveList);
                        }
                        else if (this.CurrentHouseData.SubType == HouseDataSubType.Shop)
                        {
                            this.curPage.SelectedCheckboxByParentText(elements[1], this.CurrentHouseData.ShopData.BaseService);
                        }
                        else if (this.CurrentHouseData.SubType == HouseDataSubType.Office)
                        {
                            this.curPage.SelectedCheckboxByParentText(elements[1], this.CurrentHouseData.OfficeData.BaseService);
                        }
                    }
                    else if (text.Contains("支付方式："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SelectRadioByNextText(elements[0], this.GetPayType(), 0);
                    }
                    else if (text.Contains("装修情况："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SelectRadioByNextText(elements[0], this.CurrentHouseData.ShortFitmentType, 3);
                    }
                    else if (text.Contains("有效期："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The validity radio is always set to the one with value "2".
                        this.curPage.SelectedRadioByValue(elements[0], "2");
                    }
                    else if (text.Contains("联系人："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], HouseGlobal.CurrentUser.DisplayName);
                    }
                    else if (text.Contains("联系电话："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        if (elements.Count > 0)
                        {
                            // Any error while setting the phone number is swallowed, so the
                            // remaining rows are still filled.
                            try
                            {
                                this.curPage.SetFieldValue(elements[0], base.MobileNo);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else if (text.Contains("其他说明："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("textarea");
                        // The description is cut to 450 characters.
                        this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(this.CurrentHouseData.ContentText, 450));
                    }
                    else if (text.Contains("验证码"))
                    {
                        // Only the captcha input's name is recorded here. Its presence decides
                        // below whether the user is asked for a code.
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        TextField field = this.curPage.GetFieldByHtmlElement(elements[0]);
                        this.imgInputName = field.FieldName;
                    }
                }
            }
            // Waits 10 seconds on the calling thread before submitting or asking for the captcha.
            Thread.Sleep(10000);
            if (!string.IsNullOrEmpty(this.imgInputName))
            {
                // The answer comes back through InputImageCodeCallback. Because the user is logged
                // in by then, it goes to SubmitForm.
                base.UserInputImageCode(new InputImageCodeArgs(this, this.ReGetImageCode(), "请输入发布验证码"));
            }
            else
            {
                this.SubmitForm(string.Empty);
            }
        }

        /// <summary>
        /// One autocomplete entry, stored as plain strings. regionId fills the address select,
        /// pathId the "path" field, name the community-name input, and address the address input.
        /// </summary>
        private class FCDBZAreaInfo
        {
            public string regionId;
            public string pathId;
            public string name;
            public string region;
            public string address;
        }
    }
}
