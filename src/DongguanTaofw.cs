/*
 * Publishes sale and rental listings to a second regional site using GB2312 encoding. LoginProc
 * builds a page from the quick-login form, and LoginHandler posts it. PostHouseData downloads the
 * rent or sale form and WriteFormHandler fills it by row labels. Then UploadImages and UploadImage
 * call each other once per photo until six are sent or none remain, and only then does SubmitForm
 * post the form and read the management list for the new ad's id. The curPage, CurUrl, _images and
 * curPicCount fields carry state along that chain, so within one post the calls must run in this
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Web;
using Openlab.Utils.Html;
using Openlab.Utils;
namespace HouseClient
{
    public class DongguanTaofw:HousePostBase
    {
        private const string baseUrl = "http://www.tao0769.com/";
        private const string loginBaseUrl = "http://user.tao0769.com/";
        private string loginUrl = "http://www.tao0769.com/user_login.asp";
        private string sellUrl = "http://user.tao0769.com/sale_add.asp";
        private string rentUrl = "http://user.tao0769.com/zf_add.asp";
        private string manageRentUrl = "http://user.tao0769.com/zf.asp";
        private string manageSellUrl = "http://user.tao0769.com/sale.asp";
        /// <summary>
        /// Used only as the referer when the management list is fetched after a successful submit.
        /// </summary>
        private string postOk = "http://user.tao0769.com/ok.asp";
        /// <summary>
        /// Preview link pattern, where {0} is replaced by the ad id.
        /// </summary>
        private string viewUrl = "http://www.tao0769.com/html/house/{0}.html";
        private HtmlDocument curDoc = null;
        private HousePostWebPage curPage = null;
        private string curHtml = null;
        private string Tag = "DongguanTaofw.";
        /// <summary>
        /// Photos still to upload for the current listing. Null means the queue has not been built
        /// yet for this post.
        /// </summary>
        private Queue<HouseImage> _images = null;
        private int maxPicCount = 6;
        private int curPicCount = 0;
        /// <summary>
        /// Form field names filled by successive uploads: the first photo goes to pic5, the second
        /// to pic, then pic1 to pic4. The array length matches maxPicCount.
        /// </summary>
        private string[] picNames = new string[] { "pic5", "pic", "pic1", "pic2", "pic3", "pic4" };
        public DongguanTaofw():base(Encoding.GetEncoding("gb2312"))
        {
        }

        /// <summary>
        /// CurUrl is set first because LoginHandler resolves the form action against it and passes
        /// it to PostForm.
        /// </summary>
        protected override void LoginProc()
        {
            CurUrl = loginUrl;
            curHtml = PostHelper.DownloadString(loginUrl);
            this.curDoc = HtmlDocument.Create(curHtml);
            // Only the element with id quickLoginForm is wrapped as the form to post.
            HtmlElement ele = this.curDoc.GetElementById("quickLoginForm");
            this.curPage = new HousePostWebPage(ele);
            LoginHandler();
        }
        public void LoginHandler()
        {
            // The results are used without a null check, so the login form must contain username
            // and pass fields.
            TextField fname = this.curPage.GetFieldByName("username");
            TextField fpwd = this.curPage.GetFieldByName("pass");
            fname.FieldValue = CurrentSiteUser.UserName;
            fpwd.FieldValue = CurrentSiteUser.Password;
            string url = curPage.Form.GetAttributeString("action", string.Empty);
            url = HousePostBase.GetContextUrl(CurUrl, url);
            string html = null;
            PostHelper.PostForm(url, CurUrl, curPage, null, ref html);
            if (string.IsNullOrEmpty(html) == false)
            {
                string errorMsg = null;
                // A login error sits in the response script after a literal backslash-n and middle
                // dot, up to a quote. When found, login fails with that trimmed text.
                CrawlHelper.TrySubString(html, "\\n·", "'", ref errorMsg);
                if (string.IsNullOrEmpty(errorMsg) == false)
                {
                    this.LoginCallback(false, errorMsg.Trim());
                    return;
                }
                // The admin marker means success. CurUrl becomes the helper's current Url so frame
                // sources resolve against it, and the first frame with a non-empty download is
                // fetched before success is reported.
                if (html.Contains("管理[后台]"))
                {
                    CurUrl = base.PostHelper.Url;
                    var doc = HtmlDocument.Create(html);
                    foreach (HtmlElement ele in doc.GetElementsByTagName("frame"))
                    {
                        string src = ele.GetAttributeString("src", string.Empty);
                        if (string.IsNullOrEmpty(src) == false)
                        {
                            string ctxUrl = HousePostBase.GetContextUrl(CurUrl, src);
                            html = PostHelper.DownloadString(ctxUrl, url);
                            if (string.IsNullOrEmpty(html) == false)
                            {
                                break;
                            }
                        }
                    }
                    LoginCallback(true, string.Empty);
                }
                else
                {
                        // With neither marker, the response is logged and DoNext handles what
                        // follows, with no LoginCallback here.
                        LogManager.Error(this.Tag + "LoginHandler:" + html);
                        DoNext();
                }
            }
            else
            {
                DoNext();
            }
        }
        /// <summary>
        /// Matches each row's raw text against labels ending in a full-width colon and fills that
        /// row's controls by position. It starts the photo chain only after every row is processed.
        /// </summary>
        private void WriteFormHandler()
        {
            foreach (HtmlElement ele in this.curPage.Form.GetElementsByTagName("tr"))
            {
                string title = ele.Text;
                if (string.IsNullOrEmpty(title) == false)
                {
                    if (title.Contains("所属区域："))
                    {
                        var selects = ele.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.Wymc, 1);
                    }
                    else if (title.Contains("标题："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        // The title is passed through CrawlHelper.FilterSpecialChars, stripped of
                        // spaces and cut to 20.
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CrawlHelper.FilterSpecialChars(this.CurrentHouseData.Title).Replace(" ",""), 20));
                    }
                    else if (title.Contains("小区地址："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(this.CurrentHouseData.AreaName, 20));
                    }
                    else if (title.Contains("户型："))
                    {
                        // The layout row holds three inputs in order: rooms, halls, toilets.
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.HouseType.RoomCount.ToString());
                        this.curPage.SetFieldValue(inputs[1], this.CurrentHouseData.HouseType.OfficeCount.ToString());
                        this.curPage.SetFieldValue(inputs[2], this.CurrentHouseData.HouseType.ToiletCount.ToString());
                    }
                    else if (title.Contains("租金："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        // Price is truncated to a whole number, so 1250.8 is sent as 1250. The
                        // row's second select takes the payment text.
                        this.curPage.SetFieldValue(inputs[0],((int)this.CurrentHouseData.Price).ToString());
                        var selects = ele.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[1], CurrentHouseData.RentData.Payment.ToUpperString(), 1);
                    }
                    else if (title.Contains("售价："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], ((int)this.CurrentHouseData.Price).ToString());
                        var selects = ele.GetElementsByTagName("select");
                        // The sale row's first select is set by its option value, not its text.
                        this.curPage.SetSelectByValue(selects[0],"万元/套",2);
                    }
                    else if (title.Contains("楼层："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.HouseFloor.ProFloor.ToString());
                        this.curPage.SetFieldValue(inputs[1], this.CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    else if (title.Contains("面积："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], ((int)this.CurrentHouseData.BuildArea).ToString());
                        // The rent form keeps build type, fitment and orientation selects in the
                        // area row. The sale form keeps fitment and orientation in the year row,
                        // hence the two DataType checks.
                        if (this.CurrentHouseData.DataType == HouseDataType.Rent)
                        {
                            var sels = ele.GetElementsByTagName("select");
                            this.curPage.SetSelectByText(sels[0], this.CurrentHouseData.BuildType, 2);
                            this.curPage.SetSelectByText(sels[1], this.CurrentHouseData.ShortFitmentType, 1);
                            this.curPage.SetSelectByText(sels[2], this.CurrentHouseData.HouseOri, 1);
                        }
                    }
                    else if (title.Contains("建筑年代："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.HouseAge.ToString());
                        if (this.CurrentHouseData.DataType == HouseDataType.Sell)
                        {
                            var sels = ele.GetElementsByTagName("select");
                            this.curPage.SetSelectByText(sels[0],this.CurrentHouseData.ShortFitmentType, 1);
                            this.curPage.SetSelectByText(sels[1],this.CurrentHouseData.HouseOri, 1);
                        }
                    }
                    else if (title.Contains("房屋配置："))
                    {
                        var inputs = ele.GetElementsByTagName("input");
                        // The checkbox group starting at the row's first input is ticked from
                        // RentData.HouseHave.
                        this.curPage.SelectedCheckboxByValues(inputs[0], CurrentHouseData.RentData.HouseHave);
                    }
                    else if (title.Contains("内容："))
                    {
                        var textAreas = ele.GetElementsByTagName("textarea");
                        // Plain ContentText is used, cut to 9000.
                        curPage.SetFieldValue(textAreas[0], CrawlHelper.SubString(CurrentHouseData.ContentText,9000));
                    }
                }
            }
            UploadImages();
        }
        /// <summary>
        /// Posts the filled form to its action. A success marker, an error page or an empty
        /// response each take a separate path.
        /// </summary>
        private void SubmitForm()
        {
            string url = curPage.Form.GetAttributeString("action", string.Empty);
            url = HousePostBase.GetContextUrl(CurUrl, url);
            string html = null;
            PostHelper.PostForm(url, CurUrl, curPage, null, ref html);
            if (string.IsNullOrEmpty(html) == false)
            {
                if (html.Contains("操作成功"))
                {
                    // On success, the rent or sale management list is read, and the first link
                    // whose own text is the delete label supplies the id query parameter.
                    string manageUrl = CurrentHouseData.DataType == HouseDataType.Rent ? manageRentUrl : manageSellUrl;
                    string previewUrl = string.Empty;
                    html = base.PostHelper.DownloadString(manageUrl, postOk);
                    string id = null;
                    if (string.IsNullOrEmpty(html) == false)
                    {
                        var doc = HtmlDocument.Create(html);
                        foreach (HtmlElement ele in doc.GetElementsByTagName("a"))
                        {
                            if (ele.NodeText == "删除")
                            {
                                id = HouseHelper.Instance.GetUrlParamByName(ele.GetAttributeString("href", string.Empty), "id");
                                if (string.IsNullOrEmpty(id) == false)
                                {
                                    // With id 123, the preview link is viewUrl with {0} replaced,
                                    // ending in 123.html. If no id is found, success is still
                                    // reported with an empty link and null id.
                                    previewUrl = string.Format(this.viewUrl, id);
                                }

                                break;
                            }
                        }
                    }
                    ItemPostStop(HousePostStatus.Create(true, previewUrl, id));
                }
                else
                {
                    string errorMsg = null;
                    // Error text is sought first after a middle dot up to a quote, then inside an
                    // alert call, where literal backslash-n sequences are removed.
                    CrawlHelper.TrySubString(html, "·", "'", ref errorMsg);
                    if (string.IsNullOrEmpty(errorMsg))
                    {
                        CrawlHelper.TrySubString(html,"alert('","'",ref errorMsg);
                        if (string.IsNullOrEmpty(errorMsg) == false)
                        {
                            errorMsg = errorMsg.Replace("\\n","");
                        }
                    }
                    LogManager.Error(Tag + "SubmitForm:"+html);
                    // A found message goes to PostNext, and otherwise DoNext handles the failure.
                    if (string.IsNullOrEmpty(errorMsg) == false)
                    {
                        base.PostNext(errorMsg.Trim());
                    }
                    else
                        DoNext();
                }
            }
            else
            {
                DoNext();
            }
        }

        protected override void PostHouseData()
        {
            // Clearing the queue makes UploadImages rebuild it from this listing's images. Without
            // this, a previous listing's leftover queue would be reused.
            _images = null;
            string url = CurrentHouseData.DataType == HouseDataType.Rent ? rentUrl : sellUrl;
            CurUrl = url;
            string html = base.PostHelper.DownloadString(url,url);
            if (string.IsNullOrEmpty(html) == false)
            {
                // The region label marks a real form page. Any other page is logged.
                if (html.Contains("所属区域"))
                {
                    this.curHtml = html;
                    this.curPage = HousePostWebPage.Create(html);
                    this.WriteFormHandler();
                }
                else
                {
                    LogManager.Error(this.Tag + "PostHouseData:" + html);
                    DoNext();
                }
            }
            else
            {
                DoNext();//网络错误!
            }
        }

        /// <summary>
        /// On the first call of a post, builds the queue and resets the counter. Each call uploads
        /// one photo and UploadImage calls back here, so with 8 images the chain uploads 6 and then
        /// submits, and with none it submits at once.
        /// </summary>
        private void UploadImages()
        {
            if (this._images == null)
            {
                _images = HouseHelper.Instance.ListToQueue<HouseImage>(CurrentHouseData.AllImages);
                curPicCount = 0;
            }
            if (_images.Count > 0 && curPicCount < maxPicCount)
            {
                UploadImage(_images.Dequeue());
            }
            else
            {
                SubmitForm();
            }
        }

        /// <summary>
        /// Uploads one photo under field name file1 with the listed key-value pairs. The URL found
        /// between value=' and ' in the reply goes into the form field chosen by curPicCount.
        /// </summary>
        private void UploadImage(HouseImage img)
        {
            Dictionary<string, string> ajaxheads = new Dictionary<string, string>();
            ajaxheads["filepath"] = "uploadpic/";
            ajaxheads["filelx"]   = "jpg";
            ajaxheads["EditName"] = "pic5";
            ajaxheads["FormName"] = "addform";
            ajaxheads["act"]      = "uploadfile";
            ajaxheads["Submit"]   = "uploadpic";
            string upUrl = "http://user.tao0769.com/upfile_flash.asp";
            string result = UploadImage(img, ajaxheads, null, upUrl,CurUrl, "file1", "image/pjpeg");
            if (string.IsNullOrEmpty(result) == false)
            {
                try
                {
                    string imgurl = null;
                    CrawlHelper.TrySubString(result, "value='", "'", ref imgurl);
                    if (string.IsNullOrEmpty(imgurl) == false)
                    {
                        // An index past picNames or a missing field throws here and is logged, so
                        // the photo is skipped without ending the post.
                        var field = this.curPage.GetFieldByName(this.picNames[this.curPicCount]);
                        field.FieldValue = imgurl;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Error("DongguanTaofw.UploadImage", ex);
                }
            }
            // The counter advances even when the upload or parse fails, so a failed photo still
            // uses up a field name and one of the six slots. For example, if the second upload
            // fails, the third photo goes to pic1 and pic stays empty.
            curPicCount++;
            // Continues the chain, and this call eventually reaches SubmitForm.
            UploadImages();
        }
    }
}
