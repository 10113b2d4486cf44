/*
 * Publishes listings to one regional site through its HTML forms, and reports every outcome
 * through the base class callbacks. LoginProc posts the site's login form and then checks whether
 * the account is verified. PostHouseData picks a form URL from the listing's subtype and its sale
 * or rent type, fills the form row by row by matching each row's label, and looks up a sub-area
 * through an AJAX call. It then uploads up to six photos as extra fields, submits, and reads the
 * ad list for the new preview link and id. GetErrorMsg turns any failing response into a message.
 * The curPage field holds the parsed form between these steps, so each post starts by replacing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using System.Web;
using Openlab.Utils.Html;
namespace HouseClient
{
    public class WlmqPost : HousePostBase
    {
        private string loginUrl = "http://www.wlmq.com/login.html";
        /// <summary>
        /// Form being filled. Login and each post replace it, and the photo and submit steps read
        /// it after the row loop.
        /// </summary>
        private HousePostWebPage curPage = null;
        private string Tag = "WlmqPost.";
        /// <summary>
        /// Response of the last delete post, written by RemoteDeleteHouseData and read by
        /// DeleteHouseData.
        /// </summary>
        private string deleteHtml = null;
        /// <summary>
        /// Form URLs for ordinary homes. sellUrl is also the page CheckLogin probes.
        /// </summary>
        string sellUrl = "http://www.wlmq.com/post/55.html";
        string rentUrl = "http://www.wlmq.com/post/64.html";
        public WlmqPost()
            : base(Encoding.UTF8)
        {
        }

        /// <summary>
        /// Downloads the login page with itself as referer and fills the passport and password
        /// fields. It posts to the form's action, resolved against the login URL, and every path
        /// ends in exactly one LoginCallback call.
        /// </summary>
        protected override void LoginProc()
        {
            string html = PostHelper.DownloadString(loginUrl, loginUrl);

            // An empty download is reported as a connection problem rather than parsed for an
            // error.
            if (string.IsNullOrEmpty(html) == false)
            {
                this.curPage = HousePostWebPage.Create(html);
                curPage.SetValue("passport", CurrentSiteUser.UserName);
                curPage.SetValue("password", CurrentSiteUser.Password);
                string url = curPage.Form.GetAttributeString("action", string.Empty);
                url = HousePostBase.GetContextUrl(loginUrl,url);
                PostHelper.PostForm(url, loginUrl, curPage,null,ref html);
                // Success is detected only by the marker text in the post response. Any other
                // response goes to GetErrorMsg for the site's own message.
                if (html.Contains("登录成功"))
                {
                    html = PostHelper.DownloadString("http://www.wlmq.com/user.html", loginUrl);
                    // After success the account page is fetched. If it shows the unverified
                    // marker, login is reported as failed with a verification message, even though
                    // the site accepted the credentials.
                    if (html.Contains("未认证"))
                    {
                        LoginCallback(false, "您的用户未通过乌鲁木齐网验证，验证后获得更高的发帖量");
                    }
                    else
                    {
                        LoginCallback(true, string.Empty);
                    }
                }
                else
                {
                    string errorMsg = GetErrorMsg(html, "LoginProc:");
                    LoginCallback(false, errorMsg);
                }
            }
            else
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }


        /// <summary>
        /// Posts comb_id, set to CurDataRefId, with confirm set to 2 to the delete endpoint. The
        /// response goes into deleteHtml, and the method returns true when it says "删除成功".
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {
            CurUrl = "http://www.wlmq.com/home/user_info/del.html";
            HousePostWebPage curPage = new HousePostWebPage();
            curPage.SetValue("comb_id", CurDataRefId);
            curPage.SetValue("confirm", "2");
            string html = null;
            PostHelper.PostForm(CurUrl,curPage,ref html);
            deleteHtml = html;
            return html.Contains("删除成功");
        }

        /// <summary>
        /// Reports success with an empty link and id once the site confirms the delete, and
        /// otherwise the site's message through GetErrorMsg.
        /// </summary>
        protected override void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                PostNext(GetErrorMsg(deleteHtml, "DeleteHouseData:"));
            }
        }

        /// <summary>
        /// Delegates to the base check with the sale form URL and the community-name label text.
        /// PostHouseData also matches rows on that label.
        /// </summary>
        public override bool CheckLogin()
        {
            return base.CheckLogin(sellUrl, "小区名称");
        }

        /// <summary>
        /// Looks for a message in this order: the text of the first div whose class contains
        /// infobox or tip_warning, then a single-quoted alert argument, then a double-quoted one.
        /// It falls back to StringResource.FormError. The tag names the caller in the log entry.
        /// </summary>
        private string GetErrorMsg(string body,string tag)
        {
            string errorMsg = null;
            HtmlDocument doc = HtmlDocument.Create(body);
            foreach (HtmlElement ele in doc.GetElementsByTagName("div"))
            {
                if (CrawlHelper.ContainsString(ele.CssClass,"infobox") || CrawlHelper.ContainsString(ele.CssClass, "tip_warning"))
                {
                    errorMsg = ele.Text.Trim();
                    break;
                }
            }
            if (string.IsNullOrEmpty(errorMsg))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", ref errorMsg);
            }
            if (string.IsNullOrEmpty(errorMsg))
            {
                CrawlHelper.TrySubString(body, "alert(\"", "\"", ref errorMsg);
            }
            // The whole body is logged on every call, including when a message was found.
            LogManager.Error(Tag + tag + body);
            if (string.IsNullOrEmpty(errorMsg))
            {
                errorMsg = StringResource.FormError;
            }
            return errorMsg;
        }

        /// <summary>
        /// Chooses the form by subtype first and then by sale or rent. Shop and office each have a
        /// pair of URLs, every subtype ordered after Office shares a third pair, and the rest use
        /// sellUrl or rentUrl. For example, an office for rent posts to the office rent URL.
        /// </summary>
        protected override void PostHouseData()
        {
            if (this.CurrentHouseData.SubType == HouseDataSubType.Shop)
            {
                CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sell ? "http://www.wlmq.com/post/61.html" : "http://www.wlmq.com/post/58.html";
            }
            else if (this.CurrentHouseData.SubType == HouseDataSubType.Office)
            {
                CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sell ? "http://www.wlmq.com/post/62.html" : "http://www.wlmq.com/post/59.html";
            }
            else if (this.CurrentHouseData.SubType > HouseDataSubType.Office)
            {
                CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sell ? "http://www.wlmq.com/post/63.html" : "http://www.wlmq.com/post/60.html";
            }
            else
            {
                if (this.CurrentHouseData.DataType == HouseDataType.Sell)
                {
                    CurUrl = sellUrl;
                }
                else
                {
                    CurUrl = rentUrl;
                }
            }
            string html = PostHelper.DownloadString(CurUrl, CurUrl);
            // The title label proves the form page loaded. Any other page is treated as an error
            // page.
            if (html.Contains("标题"))
            {
                this.curPage = HousePostWebPage.Create(html);
                // Each table row is matched by its label, so the order of the else-if branches
                // matters. A label containing a shorter label's text must be tested first, as with
                // the community-name and daily-rent rows.
                foreach (HtmlElement ele in this.curPage.Form.GetElementsByTagName("tr"))
                {
                    string title = null;
                    var ts = ele.GetElementsByTagName("td");
                    if (ts.Count > 0)
                    {
                        // The label is the first cell's text, or the whole row's text when the row
                        // has no cells.
                        title = ts[0].Text;
                    }
                    else
                    {
                        title = ele.Text;
                    }
                    // Removes ASCII, non-breaking and ideographic spaces, so labels padded with
                    // any of them still match.
                    title = title.Replace(" ", "").Replace("\u00A0", "").Replace("\u3000","");
                    if (title.Contains("备注"))
                    {
                        // The description is converted from HTML: br and p tags become line breaks
                        // and closing p tags are dropped. GetInnerText strips the remaining
                        // markup, and the text is trimmed and cut to 2000 by
                        // CrawlHelper.SubString.
                        var textAreas = ele.GetElementsByTagName("textarea");
                        Regex reg = new Regex("<br>|<p>", RegexOptions.IgnoreCase);
                        string content = reg.Replace(this.CurrentHouseData.Content, "\r\n");
                        reg = new Regex("</p>",RegexOptions.IgnoreCase);
                        content = reg.Replace(content, string.Empty);
                        content = HouseHelper.Instance.GetInnerText(content).Trim();
                        this.curPage.SetFieldValue(textAreas[0], CrawlHelper.SubString(content, 2000));
                    }
                    else if (title.Contains("标题"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(this.CurrentHouseData.Title,25));
                    }
                    else if (title.Contains("小区名称"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(this.CurrentHouseData.AreaName,8));
                    }
                    else if (title.Contains("名称"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(this.CurrentHouseData.AreaName, 8));
                    }
                    else if (title.Contains("行业"))
                    {
                        var selects = ele.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0],this.CurrentHouseData.ShopData.Type,1);
                    }
                    else if (title.Contains("类别"))
                    {
                        var selects = ele.GetElementsByTagName("select");
                        if (this.CurrentHouseData.IsOtherHouse)
                        {
                            this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.SubTypeName, 1);
                        }
                        else if (this.CurrentHouseData.SubType == HouseDataSubType.Shop)
                        {
                            this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.ShopData.Type, 1);
                        }
                        else if (this.CurrentHouseData.SubType == HouseDataSubType.Office)
                        {
                            this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.OfficeData.Type, 1);
                        }
                        else
                        {
                            if (this.CurrentHouseData.DataType == HouseDataType.Sell)
                            {
                                this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.SubTypeName, 1);
                            }
                            else
                            {
                                this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.RentData.RentTypeString, 1);
                            }
                        }
                    }
                    else if (title.Contains("户型"))
                    {
                        var selects = ele.GetElementsByTagName("select");
                        // RoomCount is converted by CrawlHelper.ConvertIntToUpper before it is
                        // matched against option text.
                        this.curPage.SetSelectByText(selects[0], CrawlHelper.ConvertIntToUpper(CurrentHouseData.HouseType.RoomCount),-1);
                    }
                    else if (title.Contains("楼层"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                    }
                    else if (title.Contains("总层数"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    else if (title.Contains("建筑年代"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseAge.ToString());
                    }
                    else if (title.Contains("装修情况"))
                    {
                        var selects = ele.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0],this.CurrentHouseData.ShortGanjiFitmentType,1);
                    }
                    else if (title.Contains("面积"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0],this.CurrentHouseData.BuildArea.ToString());
                    }
                    else if (title.Contains("日租金"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], (this.CurrentHouseData.Price/this.CurrentHouseData.BuildArea/30).ToString());
                    }
                    else if (title.Contains("租金"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.Price.ToString());
                    }
                    else if (title.Contains("总价"))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.Price.ToString());
                    }
                    else if (title.Contains("联系方式"))
                    {
                        var textAreas = ele.GetElementsByTagName("textarea");
                        this.curPage.SetFieldValue(textAreas[0], "联系人：" + DisplayName + "\r\n" + "电话：" + MobileNo);
                    }
                    else if (title.Contains("区域"))
                    {
                        // The district select is set from Wymc. Its chosen value is then posted as
                        // area_id to the sub-area AJAX endpoint with the XMLHttpRequest header,
                        // and the reply's sub table of id-to-name pairs decides son_area.
                        var selects = ele.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0],this.CurrentHouseData.Wymc,1);
                        var field = this.curPage.GetFieldByHtmlElement(selects[0]);
                        string url = "http://www.wlmq.com/global/ajax/son_area.html";
                        // This local page only carries the AJAX request and shadows the field.
                        // son_area is written to this.curPage below.
                        HousePostWebPage curPage = new HousePostWebPage();
                        curPage.SetValue("area_id", field.FieldValue);
                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        headers["X-Requested-With"] = "XMLHttpRequest";
                        // The reply overwrites html. The final submit reassigns the variable
                        // before it is read again.
                        PostHelper.PostForm(url, CurUrl,curPage,headers,ref html);
                        Hashtable body = JSON.JsonDecode(html) as Hashtable;
                        Hashtable ht = body["sub"] as Hashtable;
                        string son_area = string.Empty;
                        // A name containing CommName wins and stops the scan. Otherwise the last
                        // name seen that contains the fallback text is kept, and with neither,
                        // son_area stays empty. Hashtable key order is not defined, so the kept
                        // fallback can vary when several names match.
                        foreach (var k in ht.Keys)
                        {
                            string key = k.ToString();
                            string val = ht[key].ToString();
                            if (CrawlHelper.ContainsString(val, "其它"))
                            {
                                son_area = key;
                            }
                            if (CrawlHelper.ContainsString(val, this.CurrentHouseData.CommName))
                            {
                                son_area = key;
                                break;
                            }
                        }
                        this.curPage.SetValue("son_area", son_area);
                    }
                }
                // Only the first six images are uploaded, and GetRange keeps list order.
                List<HouseImage> imgs = CurrentHouseData.AllImages;
                if (imgs.Count > 6)
                {
                    imgs = imgs.GetRange(0, 6);
                }
                string upUrl = "http://www.wlmq.com/home/post_info/upload_photo.html";
                foreach (HouseImage img in imgs)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    // Both values count from the epoch fixed in the code, using local time: one in
                    // milliseconds, one in seconds.
                    headers["AjaxFileTime"] = ((long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
                    headers["AjaxPageTime"] = ((long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                    headers["AjaxFileName"] = "info_photo";
                    string body = UploadImage(img, headers, null, upUrl,CurUrl, "info_photo", "image/pjpeg");
                    string scripts = null;
                    // A photo counts only when the reply has the success text and an
                    // UploadCallBack call. The fourth quoted argument of that call is added as
                    // another info_images[] field, so a failed upload is skipped without stopping
                    // the post.
                    if (body.Contains("上传成功") && CrawlHelper.TrySubString(body, "UploadCallBack", ";", ref scripts))
                    {
                        string[] strs = HouseHelper.Instance.ParseJsParam(scripts,'"');
                        curPage.AddField(new TextField("info_images[]", strs[3]));
                        
                    }

                }
                // The form action is resolved against the form page URL, and that page is also the
                // submit's referer.
                string submitUrl = curPage.Form.GetAttributeString("action", string.Empty);
                submitUrl = HousePostBase.GetContextUrl(CurUrl, submitUrl);
                PostHelper.PostForm(submitUrl, CurUrl, curPage, null, ref html);
                // Success is the publish marker, or a page showing both the edit and the delete
                // text.
                if (html.Contains("发布成功") || (html.Contains("编辑") && html.Contains("删除")))
                {
                    string houseId = null;
                    string previewUrl = null;
                    // The first link in the user's ad list whose href contains /preview/ is taken
                    // as the new ad. Its URL is resolved against CurUrl, and its id comes from
                    // HouseIdHelper.Substring with '/' and '.'. If no link matches, success is
                    // still reported with a null link and id.
                    html = PostHelper.DownloadString("http://www.wlmq.com/info.html");
                    var doc = Openlab.Utils.Html.HtmlDocument.Create(html);
                    foreach (HtmlElement ele in doc.GetElementsByTagName("a"))
                    {
                        var href = ele.GetAttributeString("href", string.Empty);
                        if (href.Contains("/preview/"))
                        {
                            previewUrl = HousePostBase.GetContextUrl(CurUrl, href);
                            houseId = HouseIdHelper.Substring(href, '/', '.');
                            break;
                        }
                    }
                    ItemPostStop(HousePostStatus.Create(true, previewUrl, houseId));
                }
                else
                {
                    string errorMsg = GetErrorMsg(html,"PostHouseData 1:");
                    PostNext(errorMsg);
                }
            }
            else
            {
                string errorMsg = GetErrorMsg(html, "PostHouseData:");
                PostNext(errorMsg);
            }
        }

        /// <summary>
        /// For a Room listing, maps room and hall counts to a fixed layout label. One room splits
        /// on zero halls or more, and two rooms split on fewer than two halls. Three or more rooms
        /// split on one, two or more halls; for example, RoomCount 4 with OfficeCount 2 gives the
        /// three-room two-hall label. Other subtypes, and Room listings with zero rooms, return
        /// SubTypeName.
        /// </summary>
        private string GetHouseType()
        {
            string ht = this.CurrentHouseData.SubTypeName;
            var hType = CurrentHouseData.HouseType;
            if (this.CurrentHouseData.SubType == HouseDataSubType.Room)
            {
                if (hType.RoomCount == 1)
                {
                    if (hType.OfficeCount == 0)
                    {
                        ht = "单间";
                    }
                    else
                    {
                        ht = "一室一厅";
                    }
                }
                else if (hType.RoomCount == 2)
                {
                    if (hType.OfficeCount < 2)
                    {
                        ht = "两室一厅";
                    }
                    else
                    {
                        ht = "两室两厅";
                    }
                }
                else if (hType.RoomCount >= 3)
                {
                    if (hType.OfficeCount < 2)
                    {
                        ht = "三室一厅";
                    }
                    else if (hType.OfficeCount == 2)
                    {
                        ht = "三室两厅";
                    }
                    else
                    {
                        ht = "三室三厅";
                    }
                }
            }
            return ht;
        }
    }
}
