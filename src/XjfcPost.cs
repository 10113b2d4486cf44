/*
 * Automates one housing website's agent pages over HTTP through the base class's PostHelper, and
 * reports outcomes through LoginCallback, PostNext and ItemPostStop. LoginProc sends the account
 * to an AJAX login handler, and CheckLogin tests the session by loading the sale form.
 * PostHouseData loads the sale or rental form into curPage and walks its table rows, filling each
 * field by its label. It then uploads every photo through a separate upload page, writes the
 * returned paths into hidden fields, posts the form and reads the new listing's id from the
 * agent's list page. RefreshHouseData and RemoteDeleteHouseData call one status endpoint with that
 * id and look for a result code of 100.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Collections;
using System.Threading;


using Openlab.Utils;
using Openlab.Utils.Html;

namespace HouseClient
    {
    /// <summary>
    /// curPage is state shared between methods. LoginProc, PostHouseData and RefreshHouseData each
    /// replace it with the page they work on, and the photo loop writes upload results back into it
    /// before the final post.
    /// </summary>
    public class XjfcPost : HousePostBase
        {

        /// <summary>
        /// Serves both as the page whose form is downloaded and as the Referer for the login post.
        /// The credentials themselves go to an AJAX address built from it.
        /// </summary>
        string loginUrl = "http://www.xjfc.com.cn/sjy/front/login.aspx";

        /// <summary>
        /// Parsed form whose fields are edited in place and then posted. It is null until a page
        /// has been loaded.
        /// </summary>
        HousePostWebPage curPage = null;

        /// <summary>
        /// Prefix for error log lines. GetErrorMsg and RemoteDeleteHouseData append a method tag to
        /// it.
        /// </summary>
        string Tag = "XjfcPost.";

        /// <summary>
        /// Form for sale listings, which is also the page CheckLogin loads. Every data type other
        /// than SaleInfo uses rentUrl instead.
        /// </summary>
        string sellUrl = "http://www.xjfc.com.cn/SJY/agent/sale/esf_input.aspx";
        string rentUrl = "http://www.xjfc.com.cn/SJY/agent/rent/rent_input.aspx";

        /// <summary>
        /// Passes UTF-8 to the base class as the text encoding for this site.
        /// </summary>
        public XjfcPost()
            : base(Encoding.UTF8)
            {

            }


        /// <summary>
        /// Loads the login page only to obtain its form fields, fills in user name and password,
        /// and posts them to the AJAX login handler, which answers with JSON. A result of "100"
        /// counts as success; any other result passes the server's errormsg to LoginCallback. An
        /// empty login page is reported as a network or service problem.
        /// </summary>
        protected override void LoginProc()
            {
            string body = PostHelper.DownloadString(loginUrl, loginUrl);
            if (!string.IsNullOrEmpty(body))
                {

                this.curPage = HousePostWebPage.Create(body);
                this.curPage.SetValue("username", CurrentSiteUser.UserName);
                this.curPage.SetValue("password", CurrentSiteUser.Password);

              string  url = GetContextUrl(loginUrl, "/SJY/Front/Ajax/AjaxLogin.aspx?action=login");

                PostHelper.PostForm(url, this.loginUrl, this.curPage, null, ref body);

                if (!string.IsNullOrEmpty(body))
                    {

                    // The reply is read as a JSON object, and only its result and errormsg keys
                    // are used. A reply that is not one goes to GetErrorMsg.
                    Hashtable ht = JSON.JsonDecode(body) as Hashtable;
                    if (ht != null && ht["result"].ToString () == "100")
                        {

                        LoginCallback(true, string.Empty);
                        }
                    else
                        {

                        LoginCallback(false, ht != null ? ht["errormsg"].ToString() : GetErrorMsg(body, "LoginProc:"));
                        }


                    }
                else
                    {

                    // This branch is reached only with an empty reply, so GetErrorMsg finds no
                    // alert text and returns the generic form error.
                    string msg = GetErrorMsg(body, "LoginProc:");
                    LoginCallback(false, msg);

                    }


                }
            else
                {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");

                }



            }


        /// <summary>
        /// Hands the sale form address and its title label "房源标题：" to the base CheckLogin, which
        /// uses them as the probe for a logged-in session.
        /// </summary>
        public override bool CheckLogin()
        {

            return this.CheckLogin(this.sellUrl, "房源标题：");
        }




        /// <summary>
        /// Pulls a user-facing message out of a server page. It takes the text of the first
        /// alert('...') call, then tries alert("..."), and falls back to StringResource.FormError
        /// when neither is found. The full body is always logged under the caller's tag, so a
        /// failure can be traced even when the message shown is generic.
        /// </summary>
        string GetErrorMsg(string body, string tag)
            {
            string msg = null;
            CrawlHelper.TrySubString(body, "alert('", "')", ref  msg);



            if (string.IsNullOrEmpty(msg))
                {
                CrawlHelper.TrySubString(body, "alert(\"", "\")", ref   msg);
                }


            LogManager.Error(Tag + tag + body);

            if (string.IsNullOrEmpty(msg))
                {
                msg = StringResource.FormError;
                }

            return msg;

            }


        protected override void PostHouseData()
        {



            string msg = string.Empty;

            // The data type selects which form to fill. Anything that is not SaleInfo is posted as
            // a rental.
            if (this.CurrentHouseData.DataType  == HouseDataType.SaleInfo)
            {
                this.CurUrl = sellUrl;
            }
            else
            {
                this.CurUrl = rentUrl;
            }


            string body = PostHelper.DownloadString(this.CurUrl, this.CurUrl);
            // The title label confirms that the form page loaded. Without it, the page's alert
            // text becomes the failure passed to PostNext.
            if (body.Contains ("房源标题："))
                {

                this.curPage = HousePostWebPage.Create(body);

                // Each table row is identified by its label: the first td's text, or the row's own
                // text when it has no cells. Branches then fill inputs by their position within
                // that row, so a change in the site's row layout changes which input receives
                // which value.
                foreach (HtmlElement item in this.curPage.Form.GetElementsByTagName("tr"))
                    {

                    string text = null;
                    List<HtmlElement> tds = item.GetElementsByTagName("td");
                    if (tds.Count>0)
                        {
                        text = tds[0].Text ;
                        }
                    else
                        {
                        text = item.Text;
                        }


                    // Strips ordinary, non-breaking and full-width spaces so that labels match
                    // regardless of padding in the HTML.
                    text = text.Replace(" ", "").Replace("\u00A0", "").Replace("　", "");


                    if (text.Contains ("房源类型："))
                        {

                   

                        // Maps the listing subtype to the site's purpose option text. Ordinary
                        // housing is split by the building's total floors: 6 floors gives 多层, 10
                        // gives 小高层, and 12 or more gives 高层. Factory and warehouse share one
                        // option, and any other subtype falls back to 其它商用地产.
                        string strPurpose = string.Empty;
                        if (CurrentHouseData.SubType == HouseDataSubType.Parking)
                            strPurpose = "车库（车位）";
                        else if (CurrentHouseData.SubType == HouseDataSubType.Factory)
                            strPurpose = "厂房（仓库）";
                        else if (CurrentHouseData.SubType == HouseDataSubType.OtherCommunity)
                            strPurpose = "其它商用地产";
                        else if (CurrentHouseData.SubType == HouseDataSubType.BaseHouse)
                            {
                            if (CurrentHouseData.HouseFloor.FloorNum < 8)
                                strPurpose = "多层";
                            else if (CurrentHouseData.HouseFloor.FloorNum < 12)
                                strPurpose = "小高层";
                            else
                                strPurpose = "高层";
                            }
                        else if (CurrentHouseData.SubType == HouseDataSubType.OfficeBuilding)
                            strPurpose = "写字楼";
                        else if (CurrentHouseData.SubType == HouseDataSubType.Shop)
                            strPurpose = "商铺（摊位）";
                        else if (CurrentHouseData.SubType == HouseDataSubType.Warehouse)
                            strPurpose = "厂房（仓库）";
                        else if (CurrentHouseData.SubType == HouseDataSubType.Villa)
                            strPurpose = "别墅";
                        else
                            strPurpose = "其它商用地产";



                        // Clears the purpose field the page parsed before setting the chosen
                        // value. The option fields further down use the same remove-then-set
                        // pattern.
                        this.curPage.Remove("purpose");
                        this.curPage.SetValue("purpose", strPurpose);






                        }
                    else if (text.Contains("房源标题："))
                        {

                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        // The title goes through CrawlHelper.SubString with a limit of 20 before
                        // it fills the row's first input.
                        this.curPage.SetFieldValue(ips[0], CrawlHelper.SubString(CurrentHouseData.Title, 20));



                        }
                    else if (text.Contains("楼盘名称：") || text.Contains("名称："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.AreaName);


                        // Looks the estate name up through the site's project search, URL-encoded
                        // as UTF-8. The random number appended to the query makes each request
                        // address distinct.
                        string areakey = System.Web.HttpUtility.UrlEncode(CurrentHouseData.AreaName, Encoding.UTF8);

                        string urlArea = "http://www.xjfc.com.cn/SJY/Front/Project/interfaces/getprojlist.aspx?key=" + areakey + "&0." + new Random().Next().ToString();

                        string bodyarea = string.Empty;
                        string responseUrl = string.Empty;

                        Dictionary<string, string> headers = new Dictionary<string, string>();
                        headers.Add("Content-Type", "Application/xml; charset=gb2312");

                        PostHelper.DownloadString(urlArea, this.CurUrl, headers, ref bodyarea, ref responseUrl);


                        // A reply that contains a <Table> element counts as a match, and its first
                        // <newcode> value becomes the project code. Without a match the whole post
                        // is abandoned: PostNext reports the error and the method returns.
                        if (!string.IsNullOrEmpty(bodyarea) && bodyarea.Contains ("<Table>"))
                            {
                            string codeid=string.Empty;
                             CrawlHelper.TrySubString(bodyarea, "<newcode>", "</newcode>", ref   codeid);


                            this.curPage.SetValue("input_n_str_PROJCODE", codeid);

                            
                            }
                        else
                        {
                            PostNext("请确正输入小区名称！");
                            return;

                        }

                        

                    }
                    else if (text.Contains("区县："))
                        {


                        string district = string.Empty;
                        List<HtmlElement> ips = item.GetElementsByTagName("input");

                        // Downloads the site's district script and cuts out the literal after
                        // "Districts=". The replace chain below quotes its bare keys and
                        // single-quoted values so that JSON.JsonDecode can read it as a list of
                        // objects.
                        string cityJs = PostHelper.DownloadString(GetContextUrl(this.CurUrl, "http://www.xjfc.com.cn/sjy/js/common/create/city.js?v=20121101&_veri=20121009"), this.CurUrl);
                        if (!string.IsNullOrEmpty(cityJs))
                            {
                            CrawlHelper.TrySubString(cityJs, "Districts=", ";", ref   cityJs);
                            cityJs = cityJs.Replace("{", "{\"")
                              .Replace(":", "\":\"")
                               .Replace(":\"'", "\":\"")
                                .Replace("',", "\",\"")
                                 .Replace("}", "\"}")
                                 .Replace("\"\"", "\"");


                            ArrayList dicts = JSON.JsonDecode(cityJs) as ArrayList;
                            string firstDistrict = string.Empty;
                            // Keeps the first district whose name matches the listing's Wymc
                            // according to CrawlHelper.ContainsString. With no match it uses the
                            // first district in the list, and if the script can't be downloaded it
                            // uses Wymc as is.
                            foreach (object node in dicts)
                                {
                                Hashtable ht = node as Hashtable;

                                if (string.IsNullOrEmpty(firstDistrict))
                                    {
                                    firstDistrict = ht["name"].ToString();
                                    }
                                if (CrawlHelper.ContainsString(ht["name"].ToString(), CurrentHouseData.Wymc))
                                    {
                                    district = ht["name"].ToString();
                                    break;
                                    }

                                }

                            if (string.IsNullOrEmpty(district))
                                {
                                district = firstDistrict;
                                }
                            }
                        else
                            district = CurrentHouseData.Wymc;




                        // The same district text is written to three field names.
                        this.curPage.SetValue("td_DISTRICT", district);
                        this.curPage.SetValue("district", district);
                        this.curPage.SetValue("input_y_str_DISTRICT", district);



                        }
                    else if (text.Contains("商圈路段："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        // Fills the row's first input with the listing's address.
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.Address);


                        }
                    else if (text.Contains("售价：") || text.Contains("租金："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        // The price is formatted with ToString and needs no conversion to the
                        // site's units.
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.Price.ToString());


                        }
                    else if (text.Contains("出租方式："))
                        {
                        // The rental form's lease style is replaced by the listing's
                        // RentTypeString.
                        this.curPage.Remove("input_n_str_LEASESTYLE");
                        this.curPage.SetValue("input_n_str_LEASESTYLE", CurrentHouseData.RentData.RentTypeString);

                        }
                    else if (text.Contains("楼层："))
                        {

                        // The first input takes the listing's own floor and the second the
                        // building's total floors.
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                        this.curPage.SetFieldValue(ips[1], CurrentHouseData.HouseFloor.FloorNum.ToString());


                        }

                    else if (text.Contains("户型："))
                        {
                        // The three inputs take the room, living-room and toilet counts in that
                        // order. When the row has more inputs, the building-structure radio is
                        // chosen by the text that follows it, matched against Jzjg.
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.HouseType.RoomCount.ToString());
                        this.curPage.SetFieldValue(ips[1], CurrentHouseData.HouseType.OfficeCount.ToString());
                        this.curPage.SetFieldValue(ips[2], CurrentHouseData.HouseType.ToiletCount.ToString());
                        if (ips.Count > 3)
                            {
                            this.curPage.SelectRadioByNextText(ips[3], CurrentHouseData.Jzjg, 4);
                            }


                        }
                    else if (text.Contains("建筑面积："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.BuildArea.ToString());


                        }



                    else if (text.Contains("房源权状："))
                        {

                        // Rebuilt as separate entries under one name. A listing with full
                        // ownership sends two houseqz values, one for the property certificate and
                        // one for the land certificate; anything else sends only the use-right
                        // value.
                        this.curPage.Remove("houseqz");
                        if (CurrentHouseData.Privilege  == "产权")
                            {

                            this.curPage.AddField(new TextField("houseqz", "有房产证"));
                            this.curPage.AddField(new TextField("houseqz", "有土地证"));
                            }
                        else
                            this.curPage.AddField(new TextField("houseqz", "只有使用权"));

                        }
                    else if (text.Contains("联系人："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], this.DisplayName);


                        }
                    else if (text.Contains("联系人电话："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], this.MobileNo);


                        }
                    else if (text.Contains("QQ："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], HouseGlobal.CurrentUser.OICQ);


                        }
                    else if (text.Contains("邮箱："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], HouseGlobal.CurrentUser.Email );
                        }
                    else if (text.Contains("修建年代："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.HouseAge.ToString());

                        }
                    else if (text.Contains("使用状况："))
                        {
                        //出租

                        string state = CurrentHouseData.IsRent== "是" ? "出租" : "空置";

                        this.curPage.Remove("input_n_str_USETYPE");
                        this.curPage.AddField(new TextField("input_n_str_USETYPE", state));


                        }
                    else if (text.Contains("装修程度："))
                        {


                        // Expands the one-character fitment code to the site's option label, so
                        // "精" becomes "精装修". Any other code, including an empty one, is sent
                        // unchanged.
                        string fitdegree =CurrentHouseData.ShortGanjiFitmentType;
                        switch(fitdegree)
                            {
                            case "毛":
                                fitdegree = "毛坯";
                                break;
                            case "简":
                                fitdegree = "简装修";
                                break;
                            case "中":
                                fitdegree = "中等装修";
                                break;
                             case "精":
                                fitdegree = "精装修";
                                break;
                            case "豪":
                                fitdegree = "豪华装修";
                                break;

                                    
                            }

                        this.curPage.Remove("input_n_str_FITMENT");
                        this.curPage.AddField(new TextField("input_n_str_FITMENT", fitdegree));


                        }
                    else if (text.Contains("朝向："))
                        {

                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        // Picks the orientation radio whose following text matches HouseOri.
                        this.curPage.SelectRadioByNextText(ips[0], CurrentHouseData.HouseOri, 0);

                        }
                    else if (text.Contains("补充说明："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("textarea");
                        // The notes row uses a textarea rather than an input.
                        this.curPage.SetFieldValue(ips[0], CurrentHouseData.ContentText);


                        }
                    else if (text.Contains("共享设定："))
                        {
                        List<HtmlElement> ips = item.GetElementsByTagName("input");
                        // The sharing setting is always set to the 中介勿扰 option, whatever the
                        // listing holds.
                        this.curPage.SelectRadioByNextText(ips[0], "中介勿扰", 0);
                        }

                    else if (text.Contains("配套设施："))
                        {
                        // Sends at most one BaseService value: the first of basement, gas,
                        // heating, parking space or garage that the listing's facility text
                        // contains, tested in that order.
                        this.curPage.Remove("BaseService");

                        if (CurrentHouseData.RentData.HouseHave.Contains("地下室"))
                            {
                            this.curPage.AddField(new TextField("BaseService", "地下室"));
                            }
                        else if (CurrentHouseData.RentData.HouseHave.Contains("天然气"))
                            {
                            this.curPage.AddField(new TextField("BaseService", "天然气"));
                            }
                        else if (CurrentHouseData.RentData.HouseHave.Contains("暖气"))
                            {
                            this.curPage.AddField(new TextField("BaseService", "暖气"));
                            }
                        else if (CurrentHouseData.RentData.HouseHave.Contains("车位"))
                            {
                            this.curPage.AddField(new TextField("BaseService", "私家车库（位）"));
                            }
                        else if (CurrentHouseData.RentData.HouseHave.Contains("车库"))
                            {
                            this.curPage.AddField(new TextField("BaseService", "公共车位"));
                            }






                        }





                    }


                //图片
                List<HouseImage> images = this.CurrentHouseData.AllImages;
                // Per-type counters cap the uploads. A floor plan is skipped once 4 have been
                // counted, and interior and exterior photos once 11 each; images of other types
                // aren't counted and are always uploaded.
                int limit_hx = 0;
                int limit_sr = 0;
                int limit_wj = 0;

                string imgposturl = "http://www.xjfc.com.cn/SJY/Front/uploadimg/upimage.aspx";

                // The upload page is downloaded once and parsed again for every image, so each
                // upload starts from a fresh copy of its fields.
                string imageBody = PostHelper.DownloadString(imgposturl, this.CurUrl);


                string imghx = string.Empty;
                string imgsr = string.Empty;
                string imgwj = string.Empty;

                foreach (HouseImage hi in images)
                    {
                    if (hi.ImageType == HouseImageEnum.HxTu)
                        {
                        if (limit_hx > 3)
                            continue;
                        limit_hx++;
                        }
                    else if (hi.ImageType == HouseImageEnum.ShiTu)
                        {
                        if (limit_sr > 10)
                            continue;
                        limit_sr++;
                        }
                    else if (hi.ImageType == HouseImageEnum.WaiJingTu)
                        {
                        if (limit_wj > 10)
                            continue;

                        limit_wj++;
                        }




                    HousePostWebPage page = HousePostWebPage.Create(imageBody);
                    FileTextField imageField = new FileTextField(null, hi, "file", "image/jpeg");
                    page.AddField(imageField);
                    page.SetValue("btnSubmit", " 上 传 ");

                    string responseBody = string.Empty;

                    // Waits 7 seconds before each upload, so ten photos add 70 seconds to one
                    // post.
                    Thread.Sleep(7 * 1000);
                    PostHelper.UploadImages(imgposturl, imgposturl, page, null, ref    responseBody);
                    // A successful upload is recognised by the script the upload page returns for
                    // its parent frame, and the quoted path in window.parent.loadimage('...') is
                    // the stored image. A reply without it leaves that image out of the lists
                    // without reporting anything.
                    if (!string.IsNullOrEmpty(responseBody) && responseBody.Contains("parent.loadimage("))
                        {
                        string path = "";
                        CrawlHelper.TrySubString(responseBody, "window.parent.loadimage('", "'", ref    path);
                        TextField titleField = this.curPage.GetFieldByName("input_titleimg");
                        // The first successful upload becomes the cover image, unless
                        // input_titleimg already holds a value.
                        if (!(titleField != null && !string.IsNullOrEmpty(titleField.FieldValue)))
                            {

                            this.curPage.SetValue("input_titleimg", GetContextUrl(this.CurUrl, path));
                            }

                        if (hi.ImageType == HouseImageEnum.HxTu)
                            {
                            // Paths are recorded at full size by dropping the _s suffix and are
                            // joined with "--,". For example, "/u/a_s.jpg" followed by
                            // "/u/b_s.jpg" gives "/u/a.jpg--,/u/b.jpg--,".
                            imghx += path.Replace("_s.jpg", ".jpg") + "--,";

                            }
                        else if (hi.ImageType == HouseImageEnum.ShiTu)
                            {
                            imgsr += path.Replace("_s.jpg", ".jpg") + "--,";
                            }
                        else if (hi.ImageType == HouseImageEnum.WaiJingTu)
                            {
                            imgwj += path.Replace("_s.jpg", ".jpg") + "--,";

                            }

                        }






                    }



                // The three joined lists go into hidden fields, so only images uploaded
                // successfully are attached to the listing.
                this.curPage.SetValue("input_imghx", imghx);
                this.curPage.SetValue("input_imgsr", imgsr);
                this.curPage.SetValue("input_imgwj", imgwj);



                // Sends the submit button's caption as a field, together with the other form
                // values.
                this.curPage.SetValue("button", " 确认无误，提交 ");


                this.curPage.SetValue("CodeForm", "");
                this.curPage.SetValue("district", "选择区域");

                // ISBEST is left out of the post entirely.
                this.curPage.Remove("ISBEST");



                // The post goes to the form's own action attribute, resolved against the form
                // page's address.
                string url = this.curPage.Form.GetAttributeString("action", string.Empty);
                url = GetContextUrl(this.CurUrl, url);


                // Pauses 4 seconds after the last upload before submitting.
                System.Threading.Thread.Sleep(4 * 1000);

                PostHelper.PostForm(url, this.CurUrl, this.curPage, null, ref body);



                // Any response containing "成功" counts as a successful post. The id is then taken
                // from the first checkitem checkbox on the agent's sale or rental list page, and
                // the listing's public page address is built from it.
                if (body.Contains("成功"))
                    {

                    string listUrl = string.Empty;

                    if (this.CurrentHouseData.DataType  == HouseDataType.SaleInfo)
                        listUrl = "http://www.xjfc.com.cn/SJY/agent/sale/esf_list.aspx";
                    else
                        listUrl = "http://www.xjfc.com.cn/SJY/agent/rent/rent_list.aspx";


                    body = PostHelper.DownloadString(listUrl, this.CurUrl);

                    string refId = null;
                    string refUrl = null;

                    CrawlHelper.TrySubString(body, "name=\"checkitem\" value=\"", "\"", ref refId);

                    refUrl = "http://www.xjfc.com.cn/acs/" + refId + ".htm";

                    // Reports success with the built page address and the id. The id is the value
                    // RefreshHouseData and RemoteDeleteHouseData later read as CurDataRefId.
                    ItemPostStop(HousePostStatus.Create(true, refUrl, refId));


                    }
                else
                    {



                    // A submit that doesn't report success passes the page's alert text, or the
                    // generic form error, on to PostNext.
                    msg = GetErrorMsg(body, "PostHouseData 1:");
                    PostNext(msg);

                    }





                }
            else
                {
                msg = GetErrorMsg(body, "PostHouseData:");

                PostNext(msg);
                }





        }



        /// <summary>
        /// Returns false without any request when no listing id is stored. Otherwise it posts to
        /// the status endpoint with checked=-2 for the esf or rent listing type and treats a JSON
        /// result of "100" as deleted; any other reply is logged and gives false.
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {

            if (string.IsNullOrEmpty(this.CurDataRefId))
                return false;


           string urltype ="";
                if (this.CurrentHouseData.DataType  == HouseDataType.SaleInfo)
                    urltype = "esf";
                else
                    urltype = "rent";


           string url = "http://www.xjfc.com.cn/sjy/agent/interfaces/updateHouseCheck.aspx?action=update&housetype="+urltype+"&checked=-2&houseid="+this.CurDataRefId;
            string body = string.Empty;

           // All parameters travel in the query string, so the posted form is empty.
           HousePostWebPage page = new HousePostWebPage ();
          
              

          this.PostHelper.PostForm(url, url, page, null, ref    body);

            if (body.Contains("result\":\"100\""))
            {
                return true;
            }

            else
            {
                LogManager.Error(Tag + "RemoteDeleteHouseData:" + body);
            }

            return false;

        }



        /// <summary>
        /// Turns the bool from RemoteDeleteHouseData into the status callbacks: ItemPostStop with
        /// "删除成功" on success, otherwise PostNext with "删除失败".
        /// </summary>
        protected override void DeleteHouseData()
        {


            if (this.RemoteDeleteHouseData())
            {
                ItemPostStop(HousePostStatus.Create(true, "删除成功", string.Empty));
            }
            else
            {
                PostNext("删除失败");
            }


        }

        /// <summary>
        /// Asks the same status endpoint to refresh the listing with action=ref. Success is any
        /// reply containing :"100". On failure the reply's alert text is reported, or "刷新失败" when
        /// there is none.
        /// </summary>
        protected override void RefreshHouseData()
        {


            string urltype ="";


                if (this.CurrentHouseData.DataType  == HouseDataType.SaleInfo)
                    urltype = "esf";
                else
                    urltype = "rent";



            string url = "http://www.xjfc.com.cn/sjy/agent/interfaces/updateHouseCheck.aspx?action=ref&housetype=" + urltype + "&houseid=" + this.CurDataRefId;

            string body = string.Empty;


            // curPage is replaced by an empty page, so the form filled by an earlier post is no
            // longer held after a refresh.
            this.curPage = new HousePostWebPage();
            this.PostHelper.PostForm(url, url, this.curPage, null, ref    body);

            if (body.Contains(":\"100\""))
            {
                ItemPostStop(HousePostStatus.Create(true, "刷新成功", string.Empty));
            }

            else
            {
                string msg = string.Empty;
                CrawlHelper.TrySubString(body, "alert('", "'", ref   msg);
                if (msg=="")
                    {
                    msg = "刷新失败";
                    }
                PostNext(msg);


            }


        }



        }
    }
