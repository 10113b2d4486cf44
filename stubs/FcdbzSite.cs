/*
 * Stand-in for www.fcdbz.com (XJFcdbzPost), utf-8: the member login page with its captcha, the
 * member-centre page, the community autocomplete, the sale and rent forms, photo upload, the
 * submit endpoints and the member list pages. Member pages without a session show the login
 * page with the reason in its errcontent element.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace SiteStubs
{
    public class FcdbzSite : Site
    {
        const string Code = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        // Districts: id and name, as the address select offers them.
        static readonly string[][] Regions =
        {
            new[] { "11", "天山区" }, new[] { "12", "沙依巴克区" }, new[] { "13", "新市区" },
            new[] { "14", "水磨沟区" }, new[] { "15", "头屯河区" }, new[] { "16", "米东区" },
        };
        // Communities the autocomplete knows: name, district id, path id, address.
        static readonly string[][] Communities =
        {
            new[] { "阳光小区", "11", "11,1101", "人民路88号" }, new[] { "阳光新城", "13", "13,1302", "北京路5号" },
            new[] { "幸福花园", "12", "12,1203", "友好南路16号" }, new[] { "幸福家园", "14", "14,1401", "南湖路9号" },
        };

        public override string[] Hosts { get { return new[] { "www.fcdbz.com" }; } }
        public override Encoding Charset { get { return Encoding.UTF8; } }

        public override void Handle(Req req)
        {
            if (req.Is("/member/LoginAloneInput.jspx"))
            {
                Login(req);
            }
            else if (req.Is("/CheckCode.svl"))
            {
                req.SendCaptcha(4, Code);
            }
            else if (req.Is("/fcdbz/houseInfo/ajax/autoComplete.do"))
            {
                AutoComplete(req);
            }
            else if (req.User == null)
            {
                // Every member page needs a session.
                if (req.Is("/member/core/common/UploadImg.do"))
                {
                    req.Send("<script type=\"text/javascript\">alert('请先登录');</script>");
                }
                else if (req.Path.StartsWith("/member/", StringComparison.OrdinalIgnoreCase))
                {
                    LoginPage(req, "您还没有登录或登录已超时，请重新登录");
                }
            }
            else if (req.Is("/member/LoginFrameIndex.jspx"))
            {
                Page(req, "会员中心", "<h2>会员中心首页</h2><p>欢迎您，" + Req.H(req.User) + "</p>"
                    + "<p><a href=\"/member/memberSaleInfoNum.jspx?propType=291\">发布出售</a> <a href=\"/member/ReleaseFour.jspx?releaseType=3&amp;propType=291\">发布出租</a></p>");
            }
            else if (req.Is("/member/memberSaleInfoNum.jspx"))
            {
                FormPage(req, "sale");
            }
            else if (req.Is("/member/ReleaseFour.jspx"))
            {
                FormPage(req, "let");
            }
            else if (req.Is("/member/core/common/UploadImg.do"))
            {
                Upload(req);
            }
            else if (req.Is("/member/second/sale/Com_save.do") || req.Is("/member/second/let/Com_save.do"))
            {
                Save(req, req.Path.Contains("/sale/") ? "sale" : "let");
            }
            else if (req.Is("/member/second/sale/Com_list.do") || req.Is("/member/second/let/Com_list.do"))
            {
                string kind = req.Path.Contains("/sale/") ? "sale" : "let";
                var sb = new StringBuilder("<h2>我的房源</h2><table>");
                foreach (Listing l in ListOf(req.User, kind))
                {
                    sb.Append("<tr><td><a href=\"/" + kind + "/" + l.Id + ".jhtml\">" + Req.H(l[Prefix(kind) + "title"]) + "</a></td><td>" + l.Posted.ToString("yyyy-MM-dd") + "</td></tr>");
                }
                Page(req, "我的房源", sb.Append("</table>").ToString());
            }
        }

        static string Prefix(string kind)
        {
            return kind == "sale" ? "secondHouseSale." : "houseLet.";
        }

        void Page(Req req, string title, string body)
        {
            req.Send("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/><title>" + title
                + " - 房产大本营</title></head><body>" + body + "</body></html>");
        }

        void LoginPage(Req req, string error)
        {
            // Touching the session sets its cookie on a first visit.
            req.Session["seen"] = "1";
            Page(req, "用户登录", "<h2>用户登录</h2><div id=\"errcontent\">" + Req.H(error) + "</div>"
                + "<form id=\"loginForm\" method=\"post\" action=\"LoginAloneInput.jspx\">"
                + "<input type=\"hidden\" name=\"returnUrl\" value=\"/member/LoginFrameIndex.jspx\"/>"
                + "<input type=\"hidden\" name=\"needCode\" value=\"true\"/>"
                + "<p>用户名：<input type=\"text\" name=\"username\"/></p>"
                + "<p>密&nbsp;&nbsp;码：<input type=\"password\" name=\"password\"/></p>"
                + "<p>验证码：<input type=\"text\" name=\"captcha\" size=\"5\"/><img src=\"/CheckCode.svl?d=0\"/></p>"
                + "<p><input type=\"checkbox\" name=\"auto\" value=\"1\"/>下次自动登录</p>"
                + "<p><input type=\"submit\" value=\"登录\"/></p></form>");
        }

        void Login(Req req)
        {
            if (!req.IsPost)
            {
                LoginPage(req, "");
            }
            else if (req.Form["needCode"] != "false" && !req.CaptchaOk((req.Form["captcha"] ?? "").Trim(), true))
            {
                LoginPage(req, "验证码错误");
            }
            else if (!req.Login(req.Form["username"], req.Form["password"]))
            {
                LoginPage(req, "用户名或密码错误");
            }
            else
            {
                string back = req.Form["returnUrl"];
                req.Redirect("http://www.fcdbz.com" + (string.IsNullOrEmpty(back) ? "/member/LoginFrameIndex.jspx" : back));
            }
        }

        // The key comes URL-encoded three times; the query parser undoes one.
        void AutoComplete(Req req)
        {
            string key = HttpUtility.UrlDecode(HttpUtility.UrlDecode(req.Query["key"] ?? "", Charset), Charset).Trim();
            int limit;
            if (!int.TryParse(req.Query["limit"], out limit) || limit <= 0)
            {
                limit = 10;
            }
            // Matches come only from the four fixed entries in Communities, while the real site
            // searches its own list of communities, so here a key that fits none of these four
            // gives an empty data array.
            var items = Communities.Where(c => key.Length > 0 && c[0].Contains(key)).Take(limit).Select(c =>
                "{\"address\":\"" + c[3] + "\",\"regionId\":\"" + c[1] + "\",\"pathId\":\"" + c[2] + "\",\"name\":\"" + c[0]
                + "\",\"region\":\"" + Regions.First(r => r[0] == c[1])[1] + "\"}");
            req.SendBytes(Charset.GetBytes("{\"data\":[" + string.Join(",", items) + "]}"), "application/json; charset=utf-8");
        }

        static string Row(string label, string controls)
        {
            return "<tr><th>" + label + "</th><td>" + controls + "</td></tr>";
        }

        static string Text(string name, int size = 20)
        {
            return "<input type=\"text\" name=\"" + name + "\" size=\"" + size + "\" value=\"\"/>";
        }

        static string Select(string name, params string[] options)
        {
            return "<select name=\"" + name + "\">" + string.Concat(options.Select(o => "<option value=\"" + o + "\">" + o + "</option>")) + "</select>";
        }

        static string Radios(string name, params string[] texts)
        {
            return string.Concat(texts.Select((t, i) => "<input type=\"radio\" name=\"" + name + "\" value=\"" + t + "\"" + (i == 0 ? " checked=\"checked\"" : "") + "/>" + t + " "));
        }

        static string Boxes(string name, params string[] texts)
        {
            return string.Concat(texts.Select(t => "<input type=\"checkbox\" name=\"" + name + "\" value=\"" + t + "\"/>" + t + " "));
        }

        void FormPage(Req req, string kind)
        {
            string p = Prefix(kind);
            string region = "<select name=\"" + p + "region.id\"><option value=\"\">请选择</option>"
                + string.Concat(Regions.Select(r => "<option value=\"" + r[0] + "\">" + r[1] + "</option>")) + "</select>";
            string houseType = Select(p + "houseType", "不限", "一室", "二室一厅", "二室二厅", "三室一厅", "三室二厅", "四室二厅");
            var rows = new StringBuilder(Row("房源标题：", Text(p + "title", 50)));
            if (kind == "let")
            {
                rows.Append(Row("出租方式：", Radios(p + "rentType", "整租", "合租")));
            }
            rows.Append(Row("小区名称：", Text(p + "houseName")));
            rows.Append(Row("特色: ", Text("tag1", 8) + Text("tag2", 8) + Text("tag3", 8)));
            rows.Append(Row("详细地址：", region + Text(p + "address", 30)));
            if (kind == "sale")
            {
                rows.Append(Row("年代：", Text(p + "buildYear", 4) + "年 类型：" + Select(p + "propertyType", "住宅", "公寓", "别墅", "商铺", "写字楼")
                    + " 装修：" + Select(p + "fitment", "毛坯", "简装", "中装", "精装", "豪装") + " 朝向：" + Select(p + "direction", "东", "南", "西", "北", "南北", "东西")
                    + " 结构：" + Select(p + "structure", "砖混", "钢混", "框架")));
                rows.Append(Row("面积：", Text(p + "buildArea", 6) + "㎡ 楼层：第" + Text(p + "floor", 3) + "层 共" + Text(p + "totalFloor", 3) + "层 户型：" + houseType));
                rows.Append(Row("总价：", Text(p + "totalPrice", 8) + "万元"));
                rows.Append(Row("首付:", Text(p + "downPayment", 8) + "万元 月供: " + Text(p + "monthPay", 8) + "元"));
                rows.Append(Row("产权年限：", Text(p + "propertyYears", 3) + "年 建筑类型：" + Select(p + "buildType", "板楼", "塔楼", "板塔结合")));
            }
            else
            {
                rows.Append(Row("年代：", Text(p + "buildYear", 4) + "年"));
                rows.Append(Row("物业类型：", Radios(p + "propertyType", "住宅", "公寓", "别墅", "商铺", "写字楼")));
                rows.Append(Row("户型：", houseType));
                rows.Append(Row("面积：", Text(p + "buildArea", 6) + "㎡"));
                rows.Append(Row("商圈：", Select(p + "businessArea", "不限", "人民路", "友好路", "北京路") + Select(p + "businessAreaSub", "不限", "东段", "西段")));
                rows.Append(Row("租金：", Text(p + "rent", 8) + "元/月"));
                rows.Append(Row("朝向：", Radios(p + "direction", "东", "南", "西", "北", "南北", "东西")));
                rows.Append(Row("配套设施：", Boxes(p + "facilities", "床", "空调", "热水器", "宽带", "暖气", "天然气", "电视", "冰箱", "洗衣机")));
                rows.Append(Row("支付方式：", Radios(p + "payType", "月付", "季付", "半年付", "年付")));
                rows.Append(Row("装修情况：", Radios(p + "fitment", "毛坯", "简装", "中装", "精装", "豪装")));
            }
            rows.Append(Row("有效期：", "<input type=\"radio\" name=\"" + p + "validDays\" value=\"1\" checked=\"checked\"/>一个月 <input type=\"radio\" name=\"" + p
                + "validDays\" value=\"2\"/>三个月 <input type=\"radio\" name=\"" + p + "validDays\" value=\"3\"/>六个月"));
            rows.Append(Row("联系人：", Text(p + "contactName")));
            rows.Append(Row("联系电话：", Text(p + "contactPhone")));
            rows.Append(Row("其他说明：", "<textarea name=\"" + p + "description\" rows=\"6\" cols=\"60\"></textarea>"));
            rows.Append(Row("验证码：", Text("checkCode", 5) + "<img src=\"/CheckCode.svl?d=1\"/>"));
            Page(req, kind == "sale" ? "发布出售" : "发布出租",
                "<form action=\"/search.jspx\" method=\"get\"><input type=\"text\" name=\"q\"/><input type=\"submit\" value=\"搜索\"/></form>"
                + "<form action=\"/member/Logout.jspx\" method=\"post\"><span>" + Req.H(req.User) + "</span><input type=\"submit\" value=\"退出\"/></form>"
                + "<form id=\"jvForm\" method=\"post\" action=\"/member/second/" + kind + "/Com_save.do\">"
                + "<input type=\"hidden\" name=\"uploadRuleId\" value=\"" + (kind == "sale" ? "7" : "8") + "\"/>"
                + "<input type=\"hidden\" name=\"path\" value=\"\"/><input type=\"hidden\" name=\"secondHouseSale.attachmenta\" value=\"\"/>"
                + "<table>" + rows + "</table><input type=\"submit\" value=\"发布\"/></form>");
        }

        void Upload(Req req)
        {
            Upload file = req.File("uploadFile");
            if (file == null || file.Data.Length == 0 || string.IsNullOrEmpty(req.Form["uploadRuleId"]))
            {
                req.Send("<script type=\"text/javascript\">alert('上传失败：没有文件或上传规则');</script>");
                return;
            }
            string path = SaveFile(file, "/u/fcdbz/" + req.Form["uploadRuleId"] + "/");
            req.Send("<script type=\"text/javascript\">parent.document.getElementById('uploadImgPath" + Req.H(req.Form["fixedIndex"])
                + "').value='" + path + "';parent.uploadOk();</script>");
        }

        void Save(Req req, string kind)
        {
            string p = Prefix(kind);
            string error = null;
            if (!req.CaptchaOk((req.Form["checkCode"] ?? "").Trim(), true))
            {
                error = "验证码错误";
            }
            else if (string.IsNullOrEmpty((req.Form[p + "title"] ?? "").Trim()))
            {
                error = "房源标题不能为空";
            }
            else if (string.IsNullOrEmpty((req.Form[p + "houseName"] ?? "").Trim()))
            {
                error = "小区名称不能为空";
            }
            else if (!Regions.Any(r => r[0] == req.Form[p + "region.id"]))
            {
                error = "请选择所在区域";
            }
            if (error != null)
            {
                Page(req, "发布失败", "<div id=\"errcontent\">" + error + "</div><a href=\"javascript:history.back()\">返回</a>");
                return;
            }
            Listing listing = Store(kind, req.User, req.Form);
            Page(req, "发布成功", "<h2>发布成功</h2><p><a href=\"/" + kind + "/" + listing.Id + ".jhtml\">查看房源</a> <a href=\"/member/second/"
                + kind + "/Com_list.do\">管理房源</a></p>");
        }
    }
}
