/*
 * Posts property listings to one listing site, driven by the base class. LoginProc logs in by
 * filling and posting the site's login form. PostHouseData then opens the sale or rent entry page
 * for the current listing, UploadImage and UploadImages upload up to six images into its form,
 * WriteForm fills the form rows by matching their label text, and SubmitForm posts it. The shared
 * curPage holds whichever form is being filled, and CurUrl is the referer and the base for
 * resolving relative links. When the form has a captcha row, the flow pauses until
 * InputImageCodeCallback supplies a typed code; after a successful post the management page is
 * searched for the new listing's link.
 */
using Openlab.Utils.Html;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HouseClient
{
    /// <summary>
    /// 房源发布
    /// </summary>
    public class XJWlmqfPost : HousePostBase
    {
        #region var

        /// <summary>
        /// Login page; LoginProc downloads its form, fills it and posts it.
        /// </summary>
        private string loginUrl = "http://www.wlmqf.com/loginsure.asp";
        /// <summary>
        /// Entry page for sale listings, chosen by PostHouseData when DataType is Sale.
        /// </summary>
        private string sellUrl = "http://www.wlmqf.com/adduserout.asp";
        /// <summary>
        /// Entry page for rent listings whose RentType is Hezu.
        /// </summary>
        private string rentUrl1 = "http://www.wlmqf.com/adduserhack.asp";
        /// <summary>
        /// Entry page for all other rent listings.
        /// </summary>
        private string rentUrl2 = "http://www.wlmqf.com/adduserhz.asp";
        /// <summary>
        /// Image upload endpoint, used both as the target and as the referer in UploadImage.
        /// </summary>
        private string uploadUrl = "http://www.wlmqf.com/Upfile_Pic.asp";

        /// <summary>
        /// Management page read after a successful sale post; SubmitForm takes its first link
        /// containing the sale show key as the new listing URL.
        /// </summary>
        private string manageSell = "http://www.wlmqf.com/manageuserout.asp";
        private string manageRent1 = "http://www.wlmqf.com/manageuserhack.asp";
        private string manageRent2 = "http://www.wlmqf.com/manageuserhz.asp";

        /// <summary>
        /// Pending images for the current listing; null means not built yet, and PostHouseData
        /// resets it so each listing builds its own queue.
        /// </summary>
        private Queue<HouseImage> _images = null;
        /// <summary>
        /// Form being filled: the login form inside LoginProc, then the listing form set by
        /// PostHouseData, which UploadImage, WriteForm and SubmitForm all write into.
        /// </summary>
        private HousePostWebPage curPage = null;
        private string Tag = "XJWlmqfPost.";
        /// <summary>
        /// Name of the captcha input found by WriteForm; it stays null when the form has no captcha
        /// row, and SubmitForm writes the typed code into the field of this name.
        /// </summary>
        private string imgInputName = null;
        private const string baseUrl = "http://www.wlmqf.com/";

        //验证码设置
        private Regex _imageCodeReg = new Regex(@"^\d{6}$");

        #endregion var

        #region ctor

        /// <summary>
        /// Site pages are read and posted in GB2312, which is passed to the base class.
        /// </summary>
        public XJWlmqfPost()
            : base(Encoding.GetEncoding("gb2312"))
        {
        }

        #endregion ctor

        #region 重写

        /// <summary>
        /// An empty reply, whether from loading the login page or from posting it, hands control on
        /// with DoNext without calling LoginCallback.
        /// </summary>
        protected override void LoginProc()
        {
            CurUrl = loginUrl;
            string html = PostHelper.DownloadString(loginUrl);
            if (!string.IsNullOrEmpty(html))
            {
                curPage = HousePostWebPage.Create(html);

                TextField nameField = curPage.GetFieldByName("name");
                nameField.FieldValue = CurrentSiteUser.UserName;
                TextField pwdField = curPage.GetFieldByName("pwd");
                pwdField.FieldValue = CurrentSiteUser.Password;

                // The form's action may be relative, so it is resolved against the login page
                // before posting.
                string url = curPage.Form.GetAttributeString("action", string.Empty);
                url = GetContextUrl(CurUrl, url);

                PostHelper.PostForm(url, CurUrl, curPage, null, ref html);
                if (!string.IsNullOrEmpty(html))
                {
                    string locationUrl = null;
                    // A successful login is recognised by a script redirect of the form
                    // location='...'; if no such target is found, the login is reported as wrong
                    // credentials.
                    CrawlHelper.TrySubString(html, "location='", "'", ref locationUrl);
                    if (!string.IsNullOrEmpty(locationUrl))
                    {
                        locationUrl = GetContextUrl(url, locationUrl);
                        // The redirect target is loaded before success is reported, but its
                        // content is not examined.
                        html = PostHelper.DownloadString(locationUrl, url);
                        LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        LoginCallback(false, "用户名或密码不正确");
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
            // A fresh random number in the query makes every call fetch a new image, and CurUrl as
            // referer ties the image to the page being posted.
            string imgUrl = GetContextUrl(CurUrl, "/number/captcha.asp?id=" + _ran.Next().ToString());
            return PostHelper.GetImage(imgUrl, CurUrl, null);
        }

        public override void ReGetImageCode(Action<System.Drawing.Image> callback)
        {
            // Runs synchronously, so the callback is invoked before this method returns.
            callback.Invoke(this.ReGetImageCode());
        }

        /// <summary>
        /// Examines every table row of the form and fills it from the first label the if-chain
        /// finds, so the branch order decides which handler wins when a row's text contains several
        /// labels.
        /// </summary>
        private void WriteForm()
        {
            imgInputName = null;
            string html;
            foreach (HtmlElement item in curPage.Form.GetElementsByTagName("tr"))
            {
                html = item.Text;
                if (!string.IsNullOrEmpty(html))
                {
                    // Both ASCII and full-width spaces are removed so that labels padded with
                    // spaces still match the compact label strings below.
                    html = html.Replace(" ", "").Replace("　", "");
                    //交易区域
                    if (html.Contains("区域：") && !html.Contains("城市："))
                    {
                        List<HtmlElement> sels = item.GetElementsByTagName("select");
                        // The first select takes Wymc and the second takes CommName.
                        curPage.SetFieldValue(sels[0], CurrentHouseData.Wymc);
                        curPage.SetFieldValue(sels[1], CurrentHouseData.CommName);
                    }
                    //城区
                    else if (html.Contains("城市："))
                    {
                        List<HtmlElement> sels = item.GetElementsByTagName("select");
                        // In a city row only the second select is set, to Wymc; the first keeps
                        // the page's default.
                        curPage.SetFieldValue(sels[1], CurrentHouseData.Wymc);
                    }
                    //小区名称
                    else if (html.Contains("所在小区："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        // The community name goes through CrawlHelper.SubString with 18; the
                        // address below uses 30 and the remark 150.
                        curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.AreaName, 18));
                    }
                    //地址
                    else if (html.Contains("希望区域地址：") || html.Contains("地理位置："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.Address, 30));
                    }
                    //自身状况
                    else if (html.Contains("自身状况："))
                    {
                        List<HtmlElement> sels = item.GetElementsByTagName("select");
                        // Chosen by fixed option text rather than from listing data.
                        curPage.SetSelectByText(sels[0], "我有房", 1);
                    }
                    //house type
                    else if (html.Contains("房型："))
                    {
                        List<HtmlElement> sels = item.GetElementsByTagName("select");
                        // Counts are matched as option text, so a RoomCount of 3 must match an
                        // option whose text is "3".
                        curPage.SetSelectByText(sels[0], CurrentHouseData.HouseType.RoomCount.ToString(), 1);
                        curPage.SetSelectByText(sels[1], CurrentHouseData.HouseType.OfficeCount.ToString(), 1);
                        curPage.SetSelectByText(sels[2], CurrentHouseData.HouseType.ToiletCount.ToString(), 1);
                    }
                    //物业类型
                    else if (html.Contains("物业类型："))
                    {
                        List<HtmlElement> sels = item.GetElementsByTagName("select");
                        curPage.SetSelectByText(sels[0], CurrentHouseData.BuildType, 1);
                        curPage.SetSelectByText(sels[1], CurrentHouseData.HouseOri, 1);
                    }
                    //面积跟楼龄
                    else if (html.Contains("建筑面积："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.BuildArea.ToString());

                        // A second input in the area row is optional; the shared-rent form takes
                        // house age there, and the other forms take the floor.
                        if (inputs.Count > 1)
                        {
                            if (CurrentHouseData.RentData.RentType == RentType.Hezu)
                            {
                                curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseAge.ToString());
                            }
                            else
                            {
                                curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseFloor.ProFloor.ToString());
                            }
                        }
                    }
                    //配套设施
                    else if (html.Contains("设施："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        // Checkboxes in the group are ticked from RentData.HouseHave.
                        curPage.SelectedCheckboxByValues(inputs[0], CurrentHouseData.RentData.HouseHave);
                    }
                    //装修程度
                    else if (html.Contains("装修程度："))
                    {
                        List<HtmlElement> sels = item.GetElementsByTagName("select");
                        curPage.SetSelectByText(sels[0], CurrentHouseData.ShortFitmentType, 1);
                    }
                    //联系人
                    else if (html.Contains("联系人："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        // The contact name comes from the global current user, not from the site
                        // account used to log in.
                        curPage.SetFieldValue(inputs[0], HouseGlobal.CurrentUser.DisplayName);
                    }
                    //楼层
                    else if (html.Contains("楼层："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                        curPage.SetFieldValue(inputs[1], CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    //手机
                    else if (html.Contains("手机："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], MobileNo);
                    }
                    //QQ
                    else if (html.Contains("QQ："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], HouseGlobal.CurrentUser.OICQ);
                    }
                    //租金
                    else if (html.Contains("租金：") || html.Contains("出售价格："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.Price.ToString());
                    }
                    //年代
                    else if (html.Contains("建筑年代："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.HouseAge.ToString());
                    }
                    else if (html.Contains("使用面积："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        curPage.SetFieldValue(inputs[0], CurrentHouseData.UseArea.ToString());
                    }
                    //备注
                    else if (html.Contains("备注："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("textarea");
                        // The remark goes into the row's textarea if there is one; otherwise it
                        // goes into the form field named "sm".
                        if (inputs.Count > 0)
                        {
                            curPage.SetFieldValue(inputs[0], CrawlHelper.SubString(CurrentHouseData.ContentText, 150));
                        }
                        else
                        {
                            TextField txtRemark = curPage.GetFieldByName("sm");
                            txtRemark.FieldValue = CrawlHelper.SubString(CurrentHouseData.ContentText, 150);
                        }
                    }
                    //验证码
                    else if (html.Contains("验证码："))
                    {
                        List<HtmlElement> inputs = item.GetElementsByTagName("input");
                        // Only the field name is recorded here; SubmitForm fills in the value once
                        // the user has typed the code.
                        TextField txtImg = curPage.GetFieldByHtmlElement(inputs[0]);
                        imgInputName = txtImg.FieldName;
                    }
                }
            }

            //没有验证码则直接提交
            if (string.IsNullOrEmpty(imgInputName))
            {
                // With no captcha row, the form is submitted at once, and the empty code leaves
                // all captcha fields untouched.
                SubmitForm(string.Empty);
            }
            else
            {
                // Raises UserInputImageCode with a fresh image; posting resumes only when
                // InputImageCodeCallback is called with the typed code.
                UserInputImageCode.Invoke(new InputImageCodeArgs(this, ReGetImageCode(), "请输入发布验证码"));
            }
        }

        /// <summary>
        /// Sorts the reply into three cases: success text leads to ItemPostStop, captcha prompt
        /// text reports a wrong code and waits for another, and anything else sends the alert text
        /// to PostNext. An empty reply goes to DoNext.
        /// </summary>
        private void SubmitForm(string imageCode)
        {
            if (!string.IsNullOrEmpty(imageCode))
            {
                curPage.GetFieldByName(imgInputName).FieldValue = imageCode;
            }

            string url = GetContextUrl(CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
            string html = null;
            PostHelper.PostForm(url, CurUrl, curPage, null, ref html);
            if (!string.IsNullOrEmpty(html))
            {
                if (html.Contains("成功"))
                {
                    if (InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler.Invoke(true, string.Empty);
                        // The handler is cleared after it is answered, so a later reply cannot
                        // answer the same captcha request twice.
                        InputImageCodeCallbackHandler = null;
                    }

                    string manageUrl = null;
                    string key = null;
                    // The key picks the listing's show page: for example, a Hezu rental reads the
                    // Hezu management page and takes the first href containing "show.asp",
                    // compared without case.
                    if (CurrentHouseData.DataType == HouseDataType.Sale)
                    {
                        manageUrl = manageSell;
                        key = "outshow.asp";
                    }
                    else
                    {
                        if (CurrentHouseData.RentData.RentType == RentType.Hezu)
                        {
                            manageUrl = manageRent1;
                            key = "show.asp";
                        }
                        else
                        {
                            manageUrl = manageRent2;
                            key = "hzshow.asp";
                        }
                    }

                    string manageHtml = PostHelper.DownloadString(manageUrl, CurUrl);
                    // CurUrl is switched before hrefs are resolved, so relative links resolve
                    // against the management page.
                    CurUrl = manageUrl;
                    string newHouseUrl = string.Empty;
                    if (!string.IsNullOrEmpty(manageHtml))
                    {
                        try
                        {
                            HtmlDocument doc = HtmlDocument.Create(manageHtml);
                            foreach (HtmlElement item in doc.GetElementsByTagName("a"))
                            {
                                string href = item.GetAttributeString("href", string.Empty);
                                if (href.IndexOf(key, StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    newHouseUrl = GetContextUrl(CurUrl, href);
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A parse failure is only logged; newHouseUrl stays empty and the post
                            // is still reported as successful.
                            LogManager.Error("XjWlmqf.GetUrlBodyError", ex);
                        }
                    }
                    ItemPostStop(HousePostStatus.Create(true, newHouseUrl, null));
                }
                else if (html.Contains("入验证码"))
                {
                    // On a wrong code, neither ItemPostStop nor PostNext is called, so the listing
                    // waits for another code through InputImageCodeCallback with the form already
                    // filled.
                    if (InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler.Invoke(false, "验证码错误");
                        InputImageCodeCallbackHandler = null;
                    }
                }
                else
                {
                    string feedback = null;
                    // The site's alert message is pulled from the script and becomes the feedback
                    // passed to PostNext.
                    CrawlHelper.TrySubString(html, "language='javascript'>alert('", "'", ref feedback);
                    if (InputImageCodeCallbackHandler != null)
                    {
                        // The captcha callback is told true here, and the alert text goes to
                        // PostNext as the outcome for this listing.
                        InputImageCodeCallbackHandler.Invoke(true, string.Empty);
                        InputImageCodeCallbackHandler = null;
                    }
                    PostNext(feedback);
                }
            }
            else
            {
                DoNext();
            }
        }

        /// <summary>
        /// Stores the callback for SubmitForm to answer. The trimmed code must be exactly six
        /// digits: " 123456 " is accepted, while "12345" is rejected at once. A code is submitted
        /// only when _isLogin is set.
        /// </summary>
        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            InputImageCodeCallbackHandler = callback;
            if (_imageCodeReg.IsMatch(imageCode.Trim()))
            {
                if (_isLogin)
                {
                    SubmitForm(imageCode.Trim());
                }
            }
            else
            {
                callback.Invoke(false, "验证码为6位数字");
            }
        }

        /// <summary>
        /// 上传图片
        /// </summary>
        private void UploadImages()
        {
            // Only sale and Hezu forms take images; other rentals go straight to WriteForm.
            if (CurrentHouseData.DataType == HouseDataType.Sale || CurrentHouseData.RentData.RentType == RentType.Hezu)
            {
                if (_images == null)
                {
                    List<HouseImage> allimgs = CurrentHouseData.AllImages;
                    if (allimgs.Count > 6)
                    {
                        // At most the first six images are kept; for example, nine images become
                        // indexes 0 to 5.
                        allimgs = allimgs.GetRange(0, 6);
                    }
                    _images = HouseHelper.Instance.ListToQueue<HouseImage>(allimgs);
                }

                if (_images.Count > 0)
                {
                    // UploadImage calls back into UploadImages when it finishes, so the queue
                    // drains one image per round and WriteForm runs once the queue is empty.
                    UploadImage(_images.Dequeue());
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

        private void UploadImage(HouseImage img)
        {
            // The content type comes from the file extension, compared in lower case; anything
            // other than .gif, such as ".PNG", is sent as image/pjpeg.
            string contentType = Path.GetExtension(img.LocalImage).ToLower() == ".gif" ? "image/gif" : "image/pjpeg";

            // The upload URL serves as both target and referer, and "FileName" is the name of the
            // file field.
            string html = base.UploadImage(img, null, null, uploadUrl, uploadUrl, "FileName", contentType);
            if (!string.IsNullOrEmpty(html))
            {
                try
                {
                    string picName = null;
                    // The reply carries the stored picture name inside value='...'; if nothing is
                    // found, the form is left unchanged.
                    CrawlHelper.TrySubString(html, "value='", "'", ref picName);
                    if (!string.IsNullOrEmpty(picName))
                    {
                        TextField field = curPage.GetFieldByName("img");
                        // Names are joined with ";" in the form's "img" field, for example
                        // "a.jpg;b.jpg"; a value of one character or less is treated as empty and
                        // overwritten.
                        if (!string.IsNullOrEmpty(field.FieldValue) && field.FieldValue.Length > 1)
                        {
                            field.FieldValue += ";" + picName;
                        }
                        else
                        {
                            field.FieldValue = picName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed upload is only logged, and the loop still moves on to the next
                    // image.
                    LogManager.Error("WlmqfUploadImage.Upload", ex);
                }
            }
            UploadImages();
        }

        /// <summary>
        /// Picks the entry page for the listing's type and loads it. If the page is a posting form,
        /// it starts the image upload chain; otherwise it reports the page's message.
        /// </summary>
        protected override void PostHouseData()
        {
            string url = null;
            // The image queue is cleared so that UploadImages rebuilds it from this listing's
            // images.
            _images = null;

            if (CurrentHouseData.DataType == HouseDataType.Sale)
            {
                url = sellUrl;
            }
            else
            {
                if (CurrentHouseData.RentData.RentType == RentType.Hezu)
                {
                    url = rentUrl1;
                }
                else
                {
                    url = rentUrl2;
                }
            }

            CurUrl = url;
            // The entry page is sent as its own referer.
            string html = PostHelper.DownloadString(url, url);
            if (!string.IsNullOrEmpty(html))
            {
                //部分表单
                if (html.Contains("所在小区：") || html.Contains("装修程度："))
                {
                    //取第2个表单为发布信息表单
                    string formHtml = HousePostWebPage.GetFormHtmlByIndex(html, 1);
                    // The page counts as a posting form if it has the community or decoration
                    // label; its second form (index 1) holds the listing fields and becomes
                    // curPage.
                    curPage = HousePostWebPage.Create(formHtml);
                    UploadImages();
                }
                else
                {
                    // When no posting form is found, the page is logged, and the alert text from
                    // its last script is passed to PostNext as the reason.
                    LogManager.Error(Tag + "PostHouseData:" + html);
                    HtmlDocument doc = HtmlDocument.Create(html);
                    string resultJs = SuperUploadImage.GetLastJs(doc);
                    CrawlHelper.TrySubString(resultJs, "alert('", "')", ref resultJs);
                    PostNext(resultJs);
                }
            }
            else
            {
                // An empty reply hands control on with DoNext.
                DoNext();
            }
        }

        #endregion 重写
    }
}
