/*
 * Posts sale and rental listings to one site through HousePostBase's hooks, with every request
 * encoded as gb2312. LoginProc submits the site's login form and, on success, claims a bonus link
 * before reporting through LoginCallback. PostHouseData downloads the sale or rental form and
 * fills it by matching each list item's label text. It then uploads up to six photos, joins their
 * returned paths into the esfpic field and submits the form. On success it reads the first listing
 * link from the manager page and reports it through ItemPostStop. On any failure it turns the
 * response into a message with GetErrorMessage and moves on with PostNext.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Openlab.Utils.Html;
using Openlab.Utils;

namespace HouseClient
{
    /// <summary>
    /// Nxsq 房源发布类
    /// </summary>
    public class NxsqPost : HousePostBase
    {
        /// <summary>
        /// Prefix written before every response body that GetErrorMessage logs, followed by the
        /// caller's flag.
        /// </summary>
        private string Tag = "HzlpPost.";
        private string loginUrl = "http://www.nxsq.com/login.asp";
        /// <summary>
        /// The sale form page also serves as referrer and as the base for relative hrefs in
        /// GetMoney and the photo upload URL.
        /// </summary>
        private string sellUrl = "http://www.nxsq.com/i/house_sell.asp";
        private string rentUrl = "http://www.nxsq.com/i/house_cz.asp";
        /// <summary>
        /// Manager pages list the account's posted listings; after a successful post the first view
        /// link on them is taken as the new listing.
        /// </summary>
        private string sellManagerUrl = "http://www.nxsq.com/i/info_list_shou1.asp";
        private string rentManagerUrl = "http://www.nxsq.com/i/info_list_zu1.asp";

        /// <summary>
        /// Form being filled; LoginProc and PostHouseData each replace it with a freshly parsed
        /// form, so nothing carries over between calls.
        /// </summary>
        private HousePostWebPage curPage = null;

        /// <summary>
        /// The gb2312 encoding is handed to the base class, which is given no other encoding for
        /// this site.
        /// </summary>
        public NxsqPost()
            : base(Encoding.GetEncoding("gb2312"))
        {
        }

        protected override void LoginProc()
        {
            string body = PostHelper.DownloadString(loginUrl, loginUrl);
            // Takes the form at index 2 of the login page, so the position of the login form among
            // the page's forms must stay fixed.
            string formHtml = HousePostWebPage.GetFormHtmlByIndex(body, 2);
            this.curPage = HousePostWebPage.Create(formHtml);
            this.curPage.SetValue("username", CurrentSiteUser.UserName);
            this.curPage.SetValue("password", CurrentSiteUser.Password);

            // The form's action, which may be relative, is resolved against the login page before
            // posting.
            string formUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
            formUrl = GetContextUrl(loginUrl, formUrl);
            PostHelper.PostForm(formUrl, loginUrl, this.curPage, null, ref body);

            // First success case: the response contains the logged-in notice directly.
            if (body.Contains("已顺利登录"))
            {
                this.GetMoney();
                LoginCallback(true, string.Empty);
                return;
            }

            // Second success case: the response is a script redirect whose target ends in "/i".
            // That page is visited before GetMoney so the session lands where a normal browser
            // would.
            string jsUrl = null;
            if (CrawlHelper.TrySubString(body, ".location.href='", "'", ref jsUrl)
               && jsUrl.EndsWith("/i"))
            {
                PostHelper.DownloadString(GetContextUrl(loginUrl, jsUrl), loginUrl);
                this.GetMoney();
                LoginCallback(true, string.Empty);
                return;
            }

            // Anything else counts as a failed login, and the extracted message is passed to
            // LoginCallback.
            string errorMessage = this.GetErrorMessage(body, "LoginProc");
            LoginCallback(false, errorMessage);
        }

        /// <summary>
        /// Opens the bonus page and follows only the first link whose href contains both "hongbao"
        /// and "id". The response is ignored, and if no such link exists nothing else happens.
        /// </summary>
        private void GetMoney()
        {
            string body = PostHelper.DownloadString("http://www.nxsq.com/i/hongbao.asp", sellUrl);

            HtmlDocument doc = HtmlDocument.Create(body);
            foreach (HtmlElement element in doc.GetElementsByTagName("a"))
            {
                string href = element.GetAttributeString("href", string.Empty);
                if (href.Contains("hongbao")
                    && href.Contains("id"))
                {
                    PostHelper.DownloadString(HousePostBase.GetContextUrl(sellUrl, href), sellUrl);
                    break;
                }
            }
        }

        /// <summary>
        /// Tries its sources in a fixed order and stops at the first non-empty text: the errormsg
        /// element, a div with class regIgnore, an alert('...') then an alert("...") in the script,
        /// the whole body if shorter than 50 characters, an li with class ab, and finally the first
        /// div. For example, a body holding alert('x') and none of the earlier elements returns x.
        /// </summary>
        private string GetErrorMessage(string body, string flag)
        {
            string message = null;

            HtmlDocument doc = HtmlDocument.Create(body);
            HtmlElement errorEle = doc.GetElementById("errormsg");
            if (errorEle != null)
            {
                message = errorEle.Text.Trim();
            }

            if (string.IsNullOrEmpty(message))
            {
                foreach (HtmlElement element in doc.GetElementsByTagName("div"))
                {
                    if (element.CssClass == "regIgnore")
                    {
                        message = element.Text.Trim();
                        break;
                    }
                }
            }

            // Every response reaching this method is logged in full before the script and text
            // fallbacks run, whichever source ends up supplying the message.
            LogManager.Error(Tag + flag + ":" + body);
            if (string.IsNullOrEmpty(message))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", ref message);
                if (string.IsNullOrEmpty(message))
                {
                    CrawlHelper.TrySubString(body, "alert(\"", "\"", ref message);
                }
                if (string.IsNullOrEmpty(message))
                {
                    // A short body, such as a bare text reply of a few words, is returned as the
                    // message itself. An empty body therefore returns an empty string rather than
                    // FormError.
                    if (body.Length < 50)
                    {
                        message = body;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(message))
                        {
                            foreach (HtmlElement element in doc.GetElementsByTagName("li"))
                            {
                                if (element.CssClass == "ab")
                                {
                                    message = element.Text;
                                    break;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(message))
                        {
                            // Only the first div is examined, because the loop breaks after one
                            // pass. Its first p is used if present, otherwise its whole text with
                            // "系统消息" removed.
                            List<HtmlElement> elements = doc.GetElementsByTagName("div");
                            foreach (HtmlElement element in elements)
                            {
                                List<HtmlElement> pElements = element.GetElementsByTagName("p");
                                if (pElements.Count > 0)
                                {
                                    message = pElements[0].Text.Trim();
                                }
                                else
                                {
                                    message = element.Text.Trim().Replace("系统消息", "");
                                }
                                break;
                            }

                            if (string.IsNullOrEmpty(message))
                            {
                                // FormError is the last resort, reached only for bodies of 50
                                // characters or more where every other source was empty.
                                message = StringResource.FormError;
                            }
                        }
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// The session counts as valid when the sale form page shows "类型：". PostHouseData uses the
        /// same marker to decide that the form loaded.
        /// </summary>
        public override bool CheckLogin()
        {
            return this.CheckLogin(this.sellUrl, "类型：");
        }

        protected override void PostHouseData()
        {
            // CurUrl is the sale or rental form and serves as referrer and URL base for every
            // later request in this post.
            this.CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sale ? this.sellUrl : this.rentUrl;

            string body = PostHelper.DownloadString(this.CurUrl, this.CurUrl);
            // Without the marker (for example after being sent back to login) no form is filled
            // and the page itself is turned into the error message.
            if (body.Contains("类型："))
            {
                string formHtml = HousePostWebPage.GetFormHtmlByIndex(body, 2);
                this.curPage = HousePostWebPage.Create(formHtml);

                // Fields are found by the label text of each li, then by position of the select or
                // input inside it. Because of the else-if chain, an li whose text matches several
                // labels is handled only by the first matching branch.
                foreach (HtmlElement element in this.curPage.Form.GetElementsByTagName("li"))
                {
                    string text = element.Text;

                    if (text.Contains("区域："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.Wymc);
                        elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.AreaName);
                    }
                    else if (text.Contains("类型："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.SubTypeName);
                        // The second select of the type row differs by listing kind: sale fills
                        // Privilege, rental fills the short fitment type.
                        if (this.CurrentHouseData.DataType == HouseDataType.Sale)
                        {
                            this.curPage.SetSelectByText(elements[1], this.CurrentHouseData.Privilege);
                        }
                        else
                        {
                            this.curPage.SetSelectByText(elements[1], this.CurrentHouseData.ShortGanjiFitmentType);
                        }
                    }
                    else if (text.Contains("面积："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.BuildArea.ToString());

                        // On the sale form the area row also holds fitment and structure selects.
                        // On the rental form it holds a second input for the rent and a
                        // payment-period select.
                        if (this.CurrentHouseData.DataType == HouseDataType.Sale)
                        {
                            elements = element.GetElementsByTagName("select");
                            this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.ShortGanjiFitmentType);
                            this.curPage.SetSelectByText(elements[1], this.CurrentHouseData.Jzjg);
                        }
                        else
                        {
                            this.curPage.SetFieldValue(elements[1], this.CurrentHouseData.Price.ToString());
                            elements = element.GetElementsByTagName("select");
                            // PayNum is mapped to a payment option: 12 or more gives "年付", 6 to 11
                            // gives "半年付", and anything lower, including 0, gives "季付". For
                            // example, PayNum 3 selects "季付".
                            int payNum = this.CurrentHouseData.RentData.Payment.PayNum;
                            string payText = null;
                            if (payNum >= 12)
                            {
                                payText = "年付";
                            }
                            else
                            {
                                if (payNum >= 6)
                                {
                                    payText = "半年付";
                                }
                                else
                                {
                                    payText = "季付";
                                }
                            }
                            this.curPage.SetSelectByText(elements[0], payText);
                        }
                    }
                    else if (text.Contains("年代："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.HouseAge.ToString());
                        this.curPage.SetSelectByText(elements[1], this.CurrentHouseData.HouseOri);
                    }
                    else if (text.Contains("报价："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.Price.ToString());
                        elements = element.GetElementsByTagName("select");
                        // The second select of the price row is changed only for listings held
                        // over five years; otherwise it keeps the form's default.
                        if (this.CurrentHouseData.IsOverFiveYear)
                        {
                            this.curPage.SetSelectByText(elements[1], "无双税", 1);
                        }
                    }
                    else if (text.Contains("房型：")
                       || text.Contains("户型："))
                    {
                        // The row holds five selects in order: rooms, living rooms, toilets, the
                        // listing's floor and the building's total floors. This row must therefore
                        // contain at least five selects.
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        HouseType houseType = this.CurrentHouseData.HouseType;
                        this.curPage.SetSelectByText(elements[0], houseType.RoomCount.ToString());
                        this.curPage.SetSelectByText(elements[1], houseType.OfficeCount.ToString());
                        this.curPage.SetSelectByText(elements[2], houseType.ToiletCount.ToString());

                        HouseFloor houseFloor = this.CurrentHouseData.HouseFloor;
                        this.curPage.SetSelectByText(elements[3], houseFloor.ProFloor.ToString());
                        this.curPage.SetSelectByText(elements[4], houseFloor.FloorNum.ToString());
                    }
                    else if (text.Contains("其它说明："))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("textarea");
                        // The description is trimmed and then cut by CrawlHelper.SubString with a
                        // limit of 200 before it is placed in the textarea.
                        this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(this.CurrentHouseData.ContentText.Trim(), 200));
                    }
                }

                List<HouseImage> images = this.CurrentHouseData.AllImages;
                if (images.Count > 0)
                {
                    // The photo radio is set to "是" only when the form has an ifimg field.
                    TextField field = this.curPage.GetFieldByName("ifimg");
                    if (field != null)
                    {
                        this.curPage.SelectRadioByNextText(field.Ele, "是");
                    }

                    // Only the first six images are uploaded and the rest are ignored.
                    if (images.Count > 6)
                    {
                        images = images.GetRange(0, 6);
                    }

                    // index numbers the photo slots sent as picn and advances only when an upload
                    // returns a path. A failed upload therefore leaves no gap in the slot numbers.
                    int index = 1;
                    string uploadUrl = HousePostBase.GetContextUrl(this.CurUrl, "/i/upload/Upesfpic.asp");
                    foreach (HouseImage image in images)
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        dic.Add("picn", index.ToString());
                        dic.Add("Submit", "上传");
                        dic.Add("PhotoUrlID", "0");

                        // Each image is sent as a multipart post in the FileName field, with the
                        // form page as referrer.
                        string postBody = base.UploadImage(image, dic, null, uploadUrl, this.CurUrl, "FileName", "image/jpeg");
                        TextField picField = this.curPage.GetFieldByName("esfpic");
                        string picPath = null;
                        // The stored path is read from the script after ".value+'". The first path
                        // sets esfpic and later ones are appended with "|", so three uploads give
                        // a|b|c.
                        if (CrawlHelper.TrySubString(postBody, ".value+'", "'", ref picPath))
                        {
                            if (picField == null
                                || string.IsNullOrEmpty(picField.FieldValue))
                            {
                                this.curPage.SetValue("esfpic", picPath);
                            }
                            else
                            {
                                picField.FieldValue += ("|" + picPath);
                            }
                            index++;
                        }
                    }
                }

                // Contact name and phone come from the base class's account data rather than from
                // the listing.
                this.curPage.SetValue("people", this.DisplayName);
                this.curPage.SetValue("phone", this.MobileNo);
                string formUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
                formUrl = GetContextUrl(this.CurUrl, formUrl);

                PostHelper.PostForm(formUrl, this.CurUrl, this.curPage, null, ref body);
                // The submit response does not carry the new listing, so after the "成功" marker the
                // manager list is read instead. If no "/esf/view_" link is found, success is still
                // reported with null url and id.
                if (body.Contains("成功"))
                {
                    string refUrl = null;
                    string refId = null;
                    this.CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sale ? sellManagerUrl : rentManagerUrl;
                    body = base.PostHelper.DownloadString(this.CurUrl, this.CurUrl);
                    HtmlDocument doc = HtmlDocument.Create(body);

                    foreach (HtmlElement element in doc.GetElementsByTagName("a"))
                    {
                        string href = element.GetAttributeString("href", string.Empty);
                        if (href.Contains("/esf/view_"))
                        {
                            refUrl = HousePostBase.GetContextUrl(this.CurUrl, href);
                            // The listing id is the "id" query parameter of the resolved view
                            // link.
                            refId = HouseHelper.Instance.GetUrlParamByName(refUrl, "id");
                            break;
                        }
                    }
                    this.ItemPostStop(HousePostStatus.Create(true, refUrl, refId));
                }
                else
                {
                    // The form was submitted but rejected, so the response is turned into a
                    // message and the next item is posted.
                    string msg = this.GetErrorMessage(body, "PostouseData:");
                    this.PostNext(msg);
                }
            }
            else
            {
                string msg = this.GetErrorMessage(body, "PostouseData 2:");
                this.PostNext(msg);
            }
        }
    }
}
