/*
 * Posts, refreshes and deletes sale and rental listings on a second site through HousePostBase's
 * hooks. LoginProc submits the login form and checks the response for a marker. PostHouseData
 * fills the sale or rental form by matching each table row's label text and submits it. It then
 * follows the page's redirect to read the new listing's id from an xx[] checkbox and builds the
 * public view link from that id. Refresh and delete address an existing listing through
 * CurDataRefId, with mMessage carrying the delete response to DeleteHouseData. Failures become
 * messages through GetErrorMsg and are passed to PostNext.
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
    /// Ykfc 房源发布类
    /// </summary>
    public class YkfcPost : HousePostBase
    {
        /// <summary>
        /// Form being filled, replaced by each LoginProc and PostHouseData call.
        /// </summary>
        private HousePostWebPage curPage = null;
        private string Tag = "YkfcPost.";
        private string loginUrl = "http://www.ykfc.net/hy/login.php";
        private string sellUrl = "http://www.ykfc.net/hy/cs.php";
        private string rentUrl = "http://www.ykfc.net/hy/cz.php";
        /// <summary>
        /// Response body of the last delete POST, written by RemoteDeleteHouseData and read by
        /// DeleteHouseData.
        /// </summary>
        private string mMessage = null;

        public YkfcPost()
            : base(Encoding.GetEncoding("gb2312"))
        {
        }

        protected override void LoginProc()
        {
            string body = this.PostHelper.DownloadString(this.loginUrl, this.loginUrl);
            // Takes the form at index 2 of the login page, so the form's position on that page
            // must stay fixed.
            string formHtml = HousePostWebPage.GetFormHtmlByIndex(body, 2);
            this.curPage = HousePostWebPage.Create(formHtml);
            this.curPage.SetValue("username", CurrentSiteUser.UserName);
            this.curPage.SetValue("password", CurrentSiteUser.Password);

            string formUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
            formUrl = GetContextUrl(this.loginUrl, formUrl);

            this.PostHelper.PostForm(formUrl, this.CurUrl, this.curPage, null, ref body);

            // The account-area text in the response is the only success test; any other page is
            // treated as a failed login.
            if (body.Contains("登陆后台管理"))
            {
                LoginCallback(true, string.Empty);
            }
            else
            {
                string errorMessage = GetErrorMsg(body, "LoginProc:");
                LoginCallback(false, errorMessage);
            }
        }

        /// <summary>
        /// Looks for a message in a fixed order: alert('...'), alert("..."), a JSON message key, a
        /// JSON msg key, then the whole trimmed body if it is shorter than 50 characters. For
        /// example, {"msg":"x"} returns x. FormError is returned when none of these yields text,
        /// and the body is always logged.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            string message = null;
            CrawlHelper.TrySubString(body, "alert('", "'", ref message);

            if (string.IsNullOrEmpty(message))
            {
                CrawlHelper.TrySubString(body, "alert(\"", "\"", ref message);
            }

            if (string.IsNullOrEmpty(message))
            {
                CrawlHelper.TrySubString(body, "message\":\"", "\"", ref message);
            }

            if (string.IsNullOrEmpty(message))
            {
                CrawlHelper.TrySubString(body, "\"msg\":\"", "\"", ref message);
            }

            if (string.IsNullOrEmpty(message)
                && body.Length < 50)
            {
                message = body.Trim();
            }

            LogManager.Error(this.Tag + tag + body);
            if (string.IsNullOrEmpty(message))
            {
                message = StringResource.FormError;
            }

            return message;
        }

        /// <summary>
        /// The session counts as valid when the sale form page contains "描述", the same marker
        /// PostHouseData waits for.
        /// </summary>
        public override bool CheckLogin()
        {
            return this.CheckLogin(this.sellUrl, "描述");
        }

        /// <summary>
        /// Requests the listing page of the matching kind ("cs" for sale, "cz" for rental) with sid
        /// set to CurDataRefId. Success, with an empty url and id, is reported when the page says
        /// "刷新成功"; otherwise the site's message goes to PostNext.
        /// </summary>
        protected override void RefreshHouseData()
        {
            string type = this.CurrentHouseData.DataType == HouseDataType.Sale ? "cs" : "cz";
            string postUrl = HousePostBase.GetContextUrl(this.sellUrl, "/hy/" + type + "_view.php?sid="+ this.CurDataRefId +"&page=1");
            string body = this.PostHelper.DownloadString(postUrl, this.CurUrl);
            if (body.Contains("刷新成功"))
            {
                this.ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                base.PostNext(this.GetErrorMsg(body, "RefreshHouseData:"));
            }
        }

        /// <summary>
        /// Posts the list page's bulk-delete form with only this listing's id in xx[]. The response
        /// goes into mMessage, and the method returns true when it says "删除成功".
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {
            string type = this.CurrentHouseData.DataType == HouseDataType.Sale ? "cs" : "cz";
            string postUrl = HousePostBase.GetContextUrl(sellUrl, "/hy/" + type + "_view.php");
            HousePostWebPage page = new HousePostWebPage();
            page.SetValue("chkall","on");
            page.SetValue("xx[]", base.CurDataRefId);
            page.SetValue("page1", "1");
            page.SetValue("Submit2", "删 除");
            page.SetValue("act", "delall");

            base.PostHelper.PostForm(postUrl, this.sellUrl, page, null, ref this.mMessage);
            return this.mMessage.Contains("删除成功");
        }

        /// <summary>
        /// Reports success when RemoteDeleteHouseData returns true, and otherwise passes the site's
        /// message in mMessage on as the error text.
        /// </summary>
        protected override void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                this.ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                base.PostNext(this.GetErrorMsg(this.mMessage, "DeleteHouseData:"));
            }
        }


        protected override void PostHouseData()
        {
            // CurUrl is the sale or rental form and serves as referrer and URL base for the rest
            // of the post.
            this.CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sale ? this.sellUrl : this.rentUrl;

            string body = this.PostHelper.DownloadString(this.CurUrl, this.CurUrl);
            if (body.Contains("描述"))
            {
                string formHtml = HousePostWebPage.GetFormHtmlByIndex(body, 2);
                this.curPage = HousePostWebPage.Create(formHtml);

                // Fields are found by each table row's label text, so a row whose text matches
                // several labels is handled only by the first matching branch.
                foreach (HtmlElement element in this.curPage.Form.GetElementsByTagName("tr"))
                {
                    string text = element.Text.Replace("\u3000", "");

                    if (text.Contains("所在区域"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.Wymc, -1);
                        // The region row has two selects: the first gets Wymc and the second is
                        // set to "是".
                        this.curPage.SetSelectByText(elements[1], "是", -1);
                    }
                    else if (text.Contains("小区名称"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The community name is cut by CrawlHelper.SubString with a limit of 10
                        // before filling.
                        this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(this.CurrentHouseData.AreaName,10));
                    }
                    else if (text.Contains("详细地址"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.Address);
                    }
                    else if (text.Contains("出售价格")
                             || text.Contains("租金"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.Price.ToString());
                    }
                    else if (text.Contains("朝向"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.ShortHouseOri, 1);
                    }
                    else if (text.Contains("房屋类型"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.SubTypeName);
                    }
                    else if (text.Contains("建筑面积"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], this.CurrentHouseData.BuildArea.ToString());
                    }
                    else if (text.Contains("户型"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        HouseType houseType = this.CurrentHouseData.HouseType;
                        this.curPage.SetSelectByText(elements[0], houseType.RoomCount.ToString());
                        this.curPage.SetSelectByText(elements[1], houseType.OfficeCount.ToString());
                        this.curPage.SetSelectByText(elements[2], houseType.ToiletCount.ToString());
                    }
                    else if (text.Contains("楼层"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.HouseFloor.ProFloor.ToString(), 1);
                        this.curPage.SetSelectByText(elements[1], this.CurrentHouseData.HouseFloor.FloorNum.ToString(), 1);
                    }
                    else if (text.Contains("建筑时间"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.HouseAge.ToString());
                    }
                    else if (text.Contains("建筑结构"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], this.CurrentHouseData.Jyxz);
                    }
                    else if (text.Contains("装修程度"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // The short fitment value "毛" is replaced with "无", and other values pass
                        // unchanged. The radio is then chosen by the text that follows it,
                        // starting from the row's first input.
                        string fitment = this.CurrentHouseData.ShortGanjiFitmentType;
                        switch (fitment)
                        {
                            case "毛":
                                fitment = "无";
                                break;
                        }
                        this.curPage.SelectRadioByNextText(elements[0], fitment);
                    }
                    else if (text.Contains("基础设施")
                             || text.Contains("配套设备"))
                    {
                        List<HtmlElement> elements = element.GetElementsByTagName("input");
                        // Facility checkboxes are ticked from RentData.HouseHave for sale and
                        // rental listings alike.
                        this.curPage.SelectedCheckboxByNextText(elements[0], this.CurrentHouseData.RentData.HouseHave);
                    }
                }

                // The listing period is fixed at "1个月", and the "重置" entry is dropped from the
                // form values before posting.
                this.curPage.SetValue("LimitDate", "1个月");
                this.curPage.SetValue("tel", this.MobileNo);
                this.curPage.Remove("重置");
                this.curPage.SetValue("man", this.DisplayName);
                this.curPage.SetValue("house_ms", this.CurrentHouseData.ContentText);

                string formUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
                formUrl = GetContextUrl(this.CurUrl, formUrl);

                this.PostHelper.PostForm(formUrl, this.CurUrl, this.curPage, null, ref body);
                // The "发布成功" text marks success. The script's fallback redirect leads to the
                // account's listing page, and the first xx[] checkbox value there is taken as the
                // new id; the delete form uses that same name.
                if (body.Contains("发布成功"))
                {
                    string refUrl = null;
                    string refId = null;
                    string jsUrl = null;
                    if (CrawlHelper.TrySubString(body, "else window.location.href='","'",ref jsUrl))
                    {
                        jsUrl = GetContextUrl(formUrl, jsUrl);
                        body = this.PostHelper.DownloadString(jsUrl, this.CurUrl);
                        HtmlDocument doc = HtmlDocument.Create(body);
                        foreach (HtmlElement element in doc.GetElementsByTagName("input"))
                        {
                            if (element.GetAttributeString("name", string.Empty) == "xx[]")
                            {
                                refId = element.GetAttributeString("value", string.Empty);
                                break;
                            }
                        }
                    }
                    // The public view link is built only when an id was found. Otherwise success
                    // is reported with null url and id.
                    if (!string.IsNullOrEmpty(refId))
                    { 
                        if (this.CurrentHouseData.DataType == HouseDataType.Sale)
                        {
                            refUrl = "http://www.ykfc.net/sell_view.php?id=" + refId;
                        }
                        else
                        {
                            refUrl = "http://www.ykfc.net/hire_view.php?id=" + refId;
                        }
                    }
                    this.ItemPostStop(HousePostStatus.Create(true, refUrl, refId));
                }
                else
                {
                    // The form was submitted but the success text is missing, so the response is
                    // turned into a message and the next item follows.
                    string msg = this.GetErrorMsg(body, "PostHouseData 2:");
                    this.PostNext(msg);
                }
            }
            else
            {
                // The form page lacked its marker (for example after the session ended), so
                // nothing was submitted.
                string msg = this.GetErrorMsg(body, "PostHouseData:");
                this.PostNext(msg);
            }
        }
    }
}
