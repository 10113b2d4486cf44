/*
 * Publishes one listing on a property site as a logged-in agent, by driving the site's own HTML
 * forms step by step. LoginProc fills and posts the login form. PostHouseData then loads the sale,
 * whole-rent or shared-rent form into curPage. For sale and whole-rent listings it uploads images
 * one at a time through a queue, adding each returned address to the form's img field. WriteForm
 * fills the remaining fields by matching row labels, and either submits at once or asks the user
 * for a captcha. The answer arrives through InputImageCodeCallback and SubmitForm, which posts the
 * form and reads the manage page to find the new listing's link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Openlab.Utils.Html;

namespace HouseClient
{

    /// <summary>
    /// 邯郸北戏房产网
    /// </summary>
    public class BxfcwPost : HousePostBase
    {
        #region 相关连接
        const string baseUrl = "http://www.bxfcw.com/";
        /// <summary>
        /// 登录输入
        /// </summary>
        private string loginUrl = "http://www.bxfcw.com/loginsure.asp";
        /// <summary>
        /// 出售提交
        /// </summary>
        private string sellUrl = "http://www.bxfcw.com/adduserout.asp";
        /// <summary>
        /// 整租录入
        /// </summary>
        private string rentUrl1 = "http://www.bxfcw.com/adduserhack.asp";
        /// <summary>
        /// 合租录入
        /// </summary>
        private string rentUrl2 = "http://www.bxfcw.com/adduserhz.asp";
        /// <summary>
        /// 上传
        /// </summary>
        private string uploadUrl = "http://www.bxfcw.com/Upfile_Pic.asp";
        /// <summary>
        /// 读取出售
        /// </summary>
        string manageSell = "http://www.bxfcw.com/manageuserout.asp";
        /// <summary>
        /// 读取整租
        /// </summary>
        string manageRent1 = "http://www.bxfcw.com/manageuserhack.asp";
        /// <summary>
        /// 读取合租
        /// </summary>
        string manageRent2 = "http://www.bxfcw.com/manageuserhz.asp";
        #endregion

        #region 变量
        /// <summary>
        /// The parsed form being filled, shared by login, upload, WriteForm and SubmitForm;
        /// PostHouseData replaces it for every listing, so those steps only work after it has run.
        /// </summary>
        HousePostWebPage curPage = null;
        /// <summary>
        /// Prefix for log messages written by this class.
        /// </summary>
        string Tag = "BxfcwPost.";

        //保存图片验证码域的名称
        string imgInputName = null;
        /// <summary>
        /// Accepts exactly six digits: "123456" passes, "12345" and "12a456" fail.
        /// </summary>
        System.Text.RegularExpressions.Regex _imageCodeReg = new System.Text.RegularExpressions.Regex("^\\d{6}$");

        /// <summary>
        /// Pending uploads for the current listing; null means the queue has not been built yet,
        /// and an empty queue means every image has been tried.
        /// </summary>
        Queue<HouseImage> _images = null;
        #endregion

        public BxfcwPost()
            : base(Encoding.GetEncoding("gb2312"))
        {

        }

        /// <summary>
        /// Sets CurUrl first so that the form action and the redirect below resolve against the
        /// login page. An empty response at either step hands over to DoNext instead of reporting a
        /// login failure.
        /// </summary>
        protected override void LoginProc()
        {
            this.CurUrl = this.loginUrl;
            string loginResult = this.PostHelper.DownloadString(this.loginUrl);
            if (!string.IsNullOrEmpty(loginResult))
            {
                this.curPage = HousePostWebPage.Create(loginResult);
                // Fills only the fields named name and pwd; any other field in the login form is
                // posted as parsed.
                var name = this.curPage.GetFieldByName("name");
                name.FieldValue = CurrentSiteUser.UserName;
                var pwd = this.curPage.GetFieldByName("pwd");
                pwd.FieldValue = this.CurrentSiteUser.Password;
                string loginPostUrl = this.curPage.Form.GetAttributeString("action", string.Empty);
                loginPostUrl = HousePostBase.GetContextUrl(this.CurUrl, loginPostUrl);
                this.PostHelper.PostForm(loginPostUrl, this.CurUrl, this.curPage, null, ref loginResult);

                if (!string.IsNullOrEmpty(loginResult))
                {
                    string loginSucessUrl = null;
                    // Success is recognised only by a script redirect of the form location='...'
                    // in the reply; any other reply is reported as a wrong user name or password.
                    CrawlHelper.TrySubString(loginResult, "location='", "'", ref loginSucessUrl);
                    if (!string.IsNullOrEmpty(loginSucessUrl))
                    {
                        loginSucessUrl = HousePostBase.GetContextUrl(loginPostUrl, loginSucessUrl);
                        // The redirect target is fetched with the post URL as referrer before
                        // success is reported, and the downloaded page itself is not examined.
                        loginResult = this.PostHelper.DownloadString(loginSucessUrl, loginPostUrl);
                        this.LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        this.LoginCallback(false, "用户名或密码不正确");
                    }
                }
                else
                {
                    DoNext();
                }
            }
            else
            {
                DoNext();
            }
        }

        public override System.Drawing.Image ReGetImageCode()
        {
            // Each request adds a fresh random id to the query string, so every captcha fetch uses
            // a distinct URL; the path is resolved against CurUrl and the image is fetched with
            // CurUrl as referrer.
            string imageUrl = HousePostBase.GetContextUrl(this.CurUrl, "/number/captcha.asp?id=" + _ran.Next().ToString());
            return this.PostHelper.GetImage(imageUrl, this.CurUrl, null);
        }

        public override void ReGetImageCode(Action<System.Drawing.Image> callback)
        {
            callback(ReGetImageCode());
        }

        /// <summary>
        /// Walks every table row of the form and picks a branch by the row's label text, so the
        /// order of the else-if tests decides which branch a row with several labels takes. It
        /// records the captcha field name if a captcha row exists, then submits directly or opens
        /// the captcha prompt. It indexes inputs and selects without checking their count, so a row
        /// with fewer controls than expected throws.
        /// </summary>
        void WriteForm()
        {

            //遍历提交的每个控件，输入对应的数据
            this.imgInputName = null;
            foreach (HtmlElement el in this.curPage.Form.GetElementsByTagName("tr"))
            {
                string text = el.Text;
                if (!string.IsNullOrEmpty(text))
                {
                    // Both ASCII and full-width spaces are removed so that labels written with
                    // padding, such as "区 域：", still match the tests below.
                    text = text.Replace(" ", string.Empty).Replace("　", string.Empty);
                    //select
                    if (text.Contains("区域：") && !text.Contains("城市："))
                    {
                        var selects = el.GetElementsByTagName("select");
                        this.curPage.SetFieldValue(selects[0], CurrentHouseData.Wymc);
                        this.curPage.SetFieldValue(selects[1], CurrentHouseData.CommName);
                    }
                    else if (text.Contains("城市："))
                    {
                        var selects = el.GetElementsByTagName("select");
                        this.curPage.SetFieldValue(selects[1], CurrentHouseData.Wymc);
                    }
                    else if (text.Contains("所在小区："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        // The community name is cut to 18 and the address below to 30 by
                        // CrawlHelper.SubString before being written.
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.AreaName, 18));
                    }
                    else if (text.Contains("希望区域地址：") || text.Contains("地理位置："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.Address, 30));
                    }
                    else if (text.Contains("自身状况："))
                    {
                        var selects = el.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], "我有房", 1);
                    }
                    else if (text.Contains("房型："))
                    {
                        var selects = el.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.HouseType.RoomCount.ToString(), 1);
                        this.curPage.SetSelectByText(selects[1], this.CurrentHouseData.HouseType.OfficeCount.ToString(), 1);
                        this.curPage.SetSelectByText(selects[2], this.CurrentHouseData.HouseType.ToiletCount.ToString(), 1);
                    }
                    else if (text.Contains("物业类型："))
                    {
                        var selects = el.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.BuildType, 1);
                        this.curPage.SetSelectByText(selects[1], this.CurrentHouseData.HouseOri, 1);
                    }
                    else if (text.Contains("建筑面积："))
                    {
                        // Tested before the floor label, so a row that has both the area and a
                        // second input takes this branch: whole rent writes HouseAge into the
                        // second input, while every other listing type writes ProFloor there.
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.BuildArea.ToString());
                        if (inputs.Count > 1)
                        {
                            //整租
                            if (this.CurrentHouseData.RentData.RentType == RentType.Rent_ZhengZu)
                            {
                                this.curPage.SetFieldValue(inputs[1], this.CurrentHouseData.HouseAge.ToString());
                            }
                            else
                            {
                                this.curPage.SetFieldValue(inputs[1], this.CurrentHouseData.HouseFloor.ProFloor.ToString());
                            }
                        }
                    }
                    else if (text.Contains("设施："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        // The first checkbox of the facilities row is passed with
                        // RentData.HouseHave, and SelectedCheckboxByValues decides which boxes get
                        // ticked.
                        this.curPage.SelectedCheckboxByValues(inputs[0], this.CurrentHouseData.RentData.HouseHave);
                    }
                    else if (text.Contains("装修程度："))
                    {
                        var selects = el.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(selects[0], this.CurrentHouseData.ShortFitmentType, 1);
                    }
                    else if (text.Contains("联系人："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], HouseGlobal.CurrentUser.DisplayName);
                    }
                    else if (text.Contains("楼层："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.HouseFloor.ProFloor.ToString());
                        this.curPage.SetFieldValue(inputs[1], this.CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    else if (text.Contains("手机："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.MobileNo);
                    }
                    else if (text.Contains("QQ："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], HouseGlobal.CurrentUser.OICQ);
                    }
                    else if (text.Contains("期："))
                    {
                        // Any row whose label contains "期：" is given the fixed value 30.
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], "30");
                    }
                    else if (text.Contains("租金：") || text.Contains("出售价格："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.Price.ToString());
                    }
                    else if (text.Contains("建筑年代："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.HouseAge.ToString());
                    }
                    else if (text.Contains("使用面积："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(inputs[0], this.CurrentHouseData.UseArea.ToString());
                    }
                    else if (text.Contains("备注："))
                    {
                        var textAreas = el.GetElementsByTagName("textarea");
                        // Some forms place the remarks textarea outside its labelled row; in that
                        // case the field named sm is filled instead. Both paths cut ContentText to
                        // 150.
                        if (textAreas.Count > 0)
                        {
                            this.curPage.SetFieldValue(textAreas[0], CrawlHelper.SubString(this.CurrentHouseData.ContentText, 150));
                        }
                        else
                        {
                            var sm = this.curPage.GetFieldByName("sm");
                            sm.FieldValue = CrawlHelper.SubString(this.CurrentHouseData.ContentText, 150);
                        }
                    }
                    else if (text.Contains("验证码："))
                    {
                        var inputs = el.GetElementsByTagName("input");
                        var inputField = this.curPage.GetFieldByHtmlElement(inputs[0]);
                        // Only the field name is kept here; SubmitForm writes the code into that
                        // field once the user has typed it.
                        this.imgInputName = inputField.FieldName;
                    }
                }
            }

            if (string.IsNullOrEmpty(this.imgInputName))
            {
                this.SubmitForm(string.Empty);
            }
            else
            {
                // With a captcha present, submission waits for the user; InputImageCodeCallback
                // continues the flow from here.
                this.UserInputImageCode(new InputImageCodeArgs(this, ReGetImageCode(), "请输入发布验证码"));
            }
        }

        /// <summary>
        /// An empty imageCode leaves the captcha field untouched, which is the path used when the
        /// form has none. The reply is classified by its text: a success marker, a captcha-error
        /// marker, or anything else, where the alert message is passed to PostNext.
        /// </summary>
        void SubmitForm(string imageCode)
        {
            if (!string.IsNullOrEmpty(imageCode))
            {
                this.curPage.GetFieldByName(this.imgInputName).FieldValue = imageCode;
            }
            string postUrl = HousePostBase.GetContextUrl(this.CurUrl, this.curPage.Form.GetAttributeString("action", string.Empty));
            string postResult = null;
            // The form is posted to its action resolved against CurUrl, with CurUrl as referrer;
            // CurUrl still holds the form page at this point.
            this.PostHelper.PostForm(postUrl, this.CurUrl, this.curPage, null, ref postResult);
            if (!string.IsNullOrEmpty(postResult))
            {
                if (postResult.Contains("成功"))
                {
                    //关闭验证码窗口
                    if (this.InputImageCodeCallbackHandler != null)
                    {
                        // The handler is cleared right after it is called, so a later reply cannot
                        // reuse a prompt callback that has already been answered.
                        this.InputImageCodeCallbackHandler(true, string.Empty);
                        this.InputImageCodeCallbackHandler = null;
                    }

                    #region 读出url
                    string readUrl = null;
                    string hrefEndFix = null;
                    // The manage page and the link suffix follow the same three-way choice as
                    // PostHouseData: sale, whole rent, then everything else as shared rent.
                    if (this.CurrentHouseData.DataType == HouseDataType.Sell)
                    {
                        readUrl = this.manageSell;
                        hrefEndFix = "outshow.asp";
                    }
                    else if (this.CurrentHouseData.RentData.RentType == RentType.Rent_ZhengZu)
                    {
                        readUrl = this.manageRent1;
                        hrefEndFix = "show.asp";
                    }
                    else
                    {
                        readUrl = this.manageRent2;
                        hrefEndFix = "hzshow.asp";
                    }

                    var readContent = this.PostHelper.DownloadString(readUrl, this.CurUrl);
                    // Updated after the download so that the listing links found below resolve
                    // against the manage page, not the form page.
                    this.CurUrl = readUrl;
                    string resultUrl = string.Empty;

                    if (!string.IsNullOrEmpty(readContent))
                    {
                        try
                        {
                            var htmlDoc = HtmlDocument.Create(readContent);
                            // Takes the first anchor whose href contains the suffix, ignoring
                            // case; this assumes the newest listing is listed first. If no anchor
                            // matches, the status still reports success, with an empty URL.
                            foreach (var item in htmlDoc.GetElementsByTagName("a"))
                            {
                                string href = item.GetAttributeString("href", string.Empty);
                                if (href.IndexOf(hrefEndFix, StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    resultUrl = HousePostBase.GetContextUrl(this.CurUrl, href);
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogManager.Error("XjWlmqf.GetUrlBodyError", ex);
                        }
                    }

                    #endregion

                    this.ItemPostStop(HousePostStatus.Create(true, resultUrl, null));
                }
                else if (postResult.Contains("入验证码"))
                {
                    if (this.InputImageCodeCallbackHandler != null)
                    {
                        // The captcha was rejected: the prompt gets false, and the listing is
                        // neither stopped nor advanced here.
                        this.InputImageCodeCallbackHandler(false, "验证码错误");
                        this.InputImageCodeCallbackHandler = null;
                    }
                }
                else
                {
                    string alertMsg = null;
                    // The alert text may stay null when the reply has no alert script of this
                    // form.
                    CrawlHelper.TrySubString(postResult, "language='javascript'>alert('", "'", ref alertMsg);
                    if (this.InputImageCodeCallbackHandler != null)
                    {
                        this.InputImageCodeCallbackHandler(true, string.Empty);
                        this.InputImageCodeCallbackHandler = null;
                    }
                    this.PostNext(alertMsg);
                }
            }
            else
            {
                this.DoNext();
            }
        }

        /// <summary>
        /// The callback is stored before validation so that SubmitForm can close or refuse the
        /// prompt. The input is trimmed, then checked and submitted. With a valid code, nothing
        /// happens unless _isLogin is set.
        /// </summary>
        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            this.InputImageCodeCallbackHandler = callback;
            if (_imageCodeReg.IsMatch(imageCode.Trim()))
            {
                if (this._isLogin)
                {
                    SubmitForm(imageCode.Trim());
                }
            }
            else
            {
                callback(false, "验证码为6位数字");
            }
        }


        /// <summary>
        /// Resetting _images makes UploadImages build a fresh queue for this listing instead of
        /// continuing the previous one.
        /// </summary>
        protected override void PostHouseData()
        {
            string postUrl = null;
            this._images = null;
            if (CurrentHouseData.DataType == HouseDataType.Sell)
            {
                postUrl = sellUrl;
            }
            else if (CurrentHouseData.RentData.RentType == RentType.Rent_ZhengZu)
            {
                postUrl = rentUrl1;
            }
            else
            {
                postUrl = rentUrl2;
            }

            this.CurUrl = postUrl;
            // The form page is requested with its own URL as referrer.
            var formResult = this.PostHelper.DownloadString(postUrl, postUrl);
            if (!string.IsNullOrEmpty(formResult))
            {

                // Either of these labels shows that a usable form page came back; the form at
                // index 1 of the page is the one filled. Any other page is logged, and its last
                // script's alert text is passed to PostNext.
                if (formResult.Contains("所在小区：") || formResult.Contains("装修程度："))
                {
                    var formHtml = HousePostWebPage.GetFormHtmlByIndex(formResult, 1);
                    this.curPage = HousePostWebPage.Create(formHtml);
                    UploadImages();
                }
                else
                {
                    LogManager.Error(Tag + "PostHouseData:" + formResult);
                    var htmlDoc = Openlab.Utils.Html.HtmlDocument.Create(formResult);
                    string lastJs = SuperUploadImage.GetLastJs(htmlDoc);
                    CrawlHelper.TrySubString(lastJs, "alert('", "')", ref lastJs);
                    this.PostNext(lastJs);
                }
            }
            else
            {
                this.DoNext();
            }
        }

        /// <summary>
        /// 上传图片
        /// </summary>
        private void UploadImages()
        {
            //最多6张
            if ((this.CurrentHouseData.DataType == HouseDataType.Sell
                || this.CurrentHouseData.RentData.RentType == RentType.Rent_ZhengZu))
            {
                //上传图片
                if (this._images == null)
                {
                    List<HouseImage> willUploadImgs = CurrentHouseData.AllImages;

                    // For example, a listing with 9 images queues only the first 6.
                    if (willUploadImgs.Count > 6)
                    {
                        willUploadImgs = willUploadImgs.GetRange(0, 6);
                    }

                    this._images = HouseHelper.Instance.ListToQueue(willUploadImgs);
                }

                // UploadImage calls back into this method after each image, so the queue drains
                // one image per round and then falls through to WriteForm.
                if (this._images.Count > 0)
                {
                    this.UploadImage(this._images.Dequeue());
                }
                else
                {
                    WriteForm();
                }
            }
            else
            {
                WriteForm();
            }
        }


        /// <summary>
        /// Uploads one image, appends the address the site returns to the img field, and always
        /// continues with UploadImages, so a failed or empty upload only skips that image.
        /// </summary>
        void UploadImage(HouseImage img)
        {
            // The extension is lowercased, so ".GIF" also counts as a gif; every other extension,
            // including .png, is sent as image/pjpeg.
            string contentType = System.IO.Path.GetExtension(img.LocalImage).ToLower() == ".gif"
                ? "image/gif"
                : "image/pjpeg";

            // The upload URL is used as both the target and the referrer, and the file part is
            // named FileName.
            string uploadContent = base.UploadImage(img, null, null, uploadUrl, uploadUrl,
                "FileName", contentType);
            if (!string.IsNullOrEmpty(uploadContent))
            {
                try
                {
                    string newImgUrl = null;
                    // The new address is read from the first value='...' in the reply; if none is
                    // found, the field is left unchanged.
                    CrawlHelper.TrySubString(uploadContent, "value='", "'", ref newImgUrl);
                    if (!string.IsNullOrEmpty(newImgUrl))
                    {
                        var imgField = this.curPage.GetFieldByName("img");
                        // Addresses are joined with ";". For example, an empty field becomes
                        // "a.jpg", then "a.jpg;b.jpg". A field value of a single character is
                        // replaced rather than appended to.
                        if (!string.IsNullOrEmpty(imgField.FieldValue)
                            && imgField.FieldValue.Length > 1)
                        {
                            imgField.FieldValue += (";" + newImgUrl);
                        }
                        else
                        {
                            imgField.FieldValue = newImgUrl;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Error("BxfcwPost.Upload", ex);
                }
            }
            UploadImages();
        }
    }
}
