/*
 * Stand-in for www.nxsq.com (NxsqPost), which cannot be reached from here: login.asp (the login
 * form is the page's third form), the daily bonus link on /i/hongbao.asp, the sale and rental forms
 * (/i/house_sell.asp, /i/house_cz.asp, the listing form third on the page, rows labelled as the
 * publisher matches them), the photo upload /i/upload/Upesfpic.asp, the two submit pages and the
 * member lists /i/info_list_shou1.asp and /i/info_list_zu1.asp. Pages are in gb2312.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SiteStubs
{
    public class NxsqSite : Site
    {
        static readonly string[] Districts = { "兴庆区", "金凤区", "西夏区", "天山区", "沙依巴克区", "新市区", "水磨沟区", "头屯河区", "米东区" };
        static readonly string[] Orientations = { "东", "南", "西", "北", "东南", "东北", "西南", "西北", "南北", "东西" };
        static readonly string[] Fitments = { "毛坯", "简装", "中装", "精装", "豪装" };

        public override string[] Hosts { get { return new[] { "www.nxsq.com" }; } }

        /// <summary>Right logins so far.</summary>
        public int Logins { get; private set; }
        /// <summary>Accounts that claimed today's bonus, with the day.</summary>
        public HashSet<string> BonusClaimed { get; } = new HashSet<string>();

        static string BonusId { get { return DateTime.Today.ToString("yyyyMMdd"); } }

        public override void Handle(Req req)
        {
            if (req.Is("/login.asp"))
            {
                if (req.IsPost) LoginPost(req); else LoginPage(req);
            }
            else if (req.Is("/i") || req.Is("/i/") || req.Is("/i/index.asp"))
            {
                if (req.User == null) req.Redirect("/login.asp");
                else req.Send(Page("会员中心", "<p>欢迎您，" + Req.H(req.User) + "</p><a href=\"/i/house_sell.asp\">发布出售</a> <a href=\"/i/house_cz.asp\">发布出租</a>"));
            }
            else if (req.Is("/i/hongbao.asp")) Bonus(req);
            else if (req.Is("/i/house_sell.asp")) FormPage(req, true);
            else if (req.Is("/i/house_cz.asp")) FormPage(req, false);
            else if (req.Is("/i/upload/Upesfpic.asp") && req.IsPost) Upload(req);
            else if (req.Is("/i/house_sell_save.asp") && req.IsPost) Save(req, true);
            else if (req.Is("/i/house_cz_save.asp") && req.IsPost) Save(req, false);
            else if (req.Is("/i/info_list_shou1.asp")) List(req, true);
            else if (req.Is("/i/info_list_zu1.asp")) List(req, false);
        }

        /// <summary>The site's frame: the top search form and the side search form come before any page form.</summary>
        static string Page(string title, string body)
        {
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=gb2312\"><title>" + title + " - 宁夏社区</title></head><body>"
                + "<div class=\"top\"><form action=\"/search.asp\" method=\"get\"><input name=\"keyword\"><input type=\"submit\" value=\"搜索\"></form></div>"
                + "<div class=\"side\"><form action=\"/esf/list.asp\" method=\"get\"><select name=\"lx\"><option value=\"shou\">二手房</option><option value=\"zu\">出租房</option></select><input name=\"q\"><input type=\"submit\" value=\"找房\"></form></div>"
                + "<div class=\"main\">" + body + "</div><div class=\"foot\">宁夏社区 版权所有</div></body></html>";
        }

        static string Alert(string message, string then = "history.back();")
        {
            return "<html><body><script>alert('" + message + "');" + then + "</script></body></html>";
        }

        static string NotLoggedIn()
        {
            return Page("提示", "<div class=\"msg\"><p>您还没有登录或登录已超时，请<a href=\"/login.asp\">重新登录</a>。</p></div>");
        }

        void LoginPage(Req req)
        {
            req.Send(Page("会员登录", "<form name=\"login\" action=\"login.asp?action=chk\" method=\"post\"><ul>"
                + "<li>用户名：<input name=\"username\"></li><li>密　码：<input type=\"password\" name=\"password\"></li>"
                + "<li><input type=\"hidden\" name=\"comeurl\" value=\"/i\"><input type=\"submit\" name=\"Submit\" value=\"登录\"></li></ul></form>"));
        }

        void LoginPost(Req req)
        {
            string user = (req["username"] ?? "").Trim(), password = req["password"] ?? "";
            if (user.Length == 0 || password.Length == 0)
            {
                req.Send(Alert("请填写用户名和密码！"));
            }
            else if (user != Server.User)
            {
                // Only the single account the stubs were started with exists here, so any other
                // name gets this answer, while the real site checks the name against all of its
                // registered members.
                req.Send(Alert("用户名不存在！"));
            }
            else if (!req.Login(user, password))
            {
                req.Send(Alert("密码错误，请重新输入！"));
            }
            else
            {
                Logins++;
                Console.WriteLine("[NxsqSite] login {0} ({1})", user, Logins);
                string comeUrl = req["comeurl"];
                req.Send(string.IsNullOrEmpty(comeUrl)
                    ? Page("登录成功", "<p>" + Req.H(user) + "，您已顺利登录！<a href=\"/i\">进入会员中心</a></p>")
                    : "<html><body><script>top.location.href='" + comeUrl + "'</script></body></html>");
            }
        }

        void Bonus(Req req)
        {
            string user = req.User;
            if (user == null)
            {
                req.Send(NotLoggedIn());
                return;
            }
            string key = user + "/" + BonusId;
            if (req.Query["action"] == "get")
            {
                if (req.Query["id"] != BonusId) req.Send(Alert("红包不存在！"));
                else if (!BonusClaimed.Add(key)) req.Send(Alert("今天的红包已经领过了！"));
                else
                {
                    Console.WriteLine("[NxsqSite] bonus {0} claimed", key);
                    req.Send(Alert("领取成功，获得10金币！", "location.href='/i';"));
                }
                return;
            }
            req.Send(Page("每日红包", BonusClaimed.Contains(key) ? "<p>今天的红包已经领过了，明天再来。</p>"
                : "<p><a href=\"hongbao.asp?action=get&amp;id=" + BonusId + "\">点击领取今日红包</a></p>"));
        }

        static string Options(IEnumerable<string> texts, string first = null)
        {
            var sb = new StringBuilder();
            if (first != null) sb.Append("<option value=\"\">").Append(first).Append("</option>");
            foreach (string t in texts) sb.Append("<option value=\"").Append(t).Append("\">").Append(t).Append("</option>");
            return sb.ToString();
        }

        static string Select(string name, IEnumerable<string> texts, string first = null)
        {
            return "<select name=\"" + name + "\">" + Options(texts, first) + "</select>";
        }

        static IEnumerable<string> Numbers(int from, int to)
        {
            return Enumerable.Range(from, to - from + 1).Select(i => i.ToString());
        }

        void FormPage(Req req, bool sell)
        {
            if (req.User == null)
            {
                req.Send(NotLoggedIn());
                return;
            }
            var f = new StringBuilder();
            f.Append("<form name=\"myform\" action=\"" + (sell ? "house_sell_save.asp" : "house_cz_save.asp") + "\" method=\"post\"><ul>");
            f.Append("<li>区域：" + Select("quyu", Districts, "请选择区域") + " 小区名称：<input name=\"xiaoqu\" size=\"20\"></li>");
            f.Append("<li>类型：" + Select("leixing", new[] { "住宅", "别墅", "商铺", "写字楼", "厂房", "车库" })
                + (sell ? " 产权：" + Select("chanquan", new[] { "产权", "使用权", "经济适用房", "房改房" })
                        : " 装修：" + Select("zhuangxiu", Fitments)) + "</li>");
            if (sell)
            {
                f.Append("<li>面积：<input name=\"mianji\" size=\"6\">平米 装修：" + Select("zhuangxiu", Fitments)
                    + " 结构：" + Select("jiegou", new[] { "砖混", "钢混", "框架", "砖木", "其它" }) + "</li>");
            }
            else
            {
                f.Append("<li>面积：<input name=\"mianji\" size=\"6\">平米 租金：<input name=\"zujin\" size=\"6\">元/月 付款："
                    + Select("fukuan", new[] { "月付", "季付", "半年付", "年付" }) + "</li>");
            }
            f.Append("<li>建筑年代：" + Select("niandai", Numbers(1970, DateTime.Today.Year).Reverse()) + " 朝向：" + Select("chaoxiang", Orientations) + "</li>");
            if (sell)
            {
                f.Append("<li>报价：<input name=\"jiage\" size=\"6\">万元 付款：" + Select("fkfs", new[] { "一次性付款", "可按揭" })
                    + " 税费：" + Select("shuifei", new[] { "各付各税", "无双税", "买方付税" }) + "</li>");
            }
            f.Append("<li>" + (sell ? "房型：" : "户型：") + Select("shi", Numbers(1, 9)) + "室" + Select("ting", Numbers(0, 5)) + "厅"
                + Select("wei", Numbers(0, 5)) + "卫 楼层：第" + Select("louceng", Numbers(1, 40)) + "层 共" + Select("zongceng", Numbers(1, 40)) + "层</li>");
            f.Append("<li>其它说明：<textarea name=\"beizhu\" rows=\"5\" cols=\"50\"></textarea>（200字以内）</li>");
            f.Append("<li>图片：<input type=\"radio\" name=\"ifimg\" value=\"1\">是 <input type=\"radio\" name=\"ifimg\" value=\"0\" checked>否"
                + "<input type=\"hidden\" name=\"esfpic\" value=\"\"> <a href=\"upload/Upesfpic.asp\" target=\"_blank\">上传图片</a></li>");
            f.Append("<li>联系人：<input name=\"people\"></li><li>电话：<input name=\"phone\"></li>");
            f.Append("<li><input type=\"submit\" name=\"Submit\" value=\"发布\"></li></ul></form>");
            req.Send(Page(sell ? "发布出售" : "发布出租", f.ToString()));
        }

        void Upload(Req req)
        {
            Upload file = req.File("FileName");
            int picn;
            if (req.User == null)
            {
                req.Send(Alert("您还没有登录或登录已超时！"));
            }
            else if (file == null || file.Data.Length == 0)
            {
                req.Send(Alert("请选择要上传的图片！"));
            }
            else if (!new[] { ".jpg", ".jpeg", ".gif", ".png" }.Contains(System.IO.Path.GetExtension(file.FileName).ToLowerInvariant()))
            {
                req.Send(Alert("只能上传jpg、gif、png格式的图片！"));
            }
            else if (!int.TryParse(req["picn"], out picn) || picn < 1 || picn > 6)
            {
                req.Send(Alert("最多只能上传6张图片！"));
            }
            else
            {
                string path = SaveFile(file, "/UploadFile/esf/");
                req.Send("<html><body><script>parent.document.myform.esfpic.value=parent.document.myform.esfpic.value+'" + path
                    + "';parent.document.getElementById('pic" + picn + "').src='" + path + "';</script>上传成功</body></html>");
            }
        }

        static bool Positive(string s)
        {
            decimal d;
            return decimal.TryParse(s, out d) && d > 0;
        }

        string Refusal(Req req, bool sell)
        {
            if (string.IsNullOrEmpty(req["quyu"]) || !Districts.Contains(req["quyu"])) return "请选择所在区域！";
            if (string.IsNullOrWhiteSpace(req["xiaoqu"])) return "请填写小区名称！";
            if (!Positive(req["mianji"])) return "请正确填写面积！";
            if (!Positive(req[sell ? "jiage" : "zujin"])) return sell ? "请正确填写报价！" : "请正确填写租金！";
            if ((req["beizhu"] ?? "").Length > 200) return "其它说明不能超过200字！";
            string pics = req["esfpic"] ?? "";
            if (req["ifimg"] == "1" && pics.Length == 0) return "您选择了有图片，请先上传图片！";
            if (pics.Length > 0 && pics.Split('|').Any(p => !Files.ContainsKey(p))) return "图片不存在，请重新上传！";
            if (string.IsNullOrWhiteSpace(req["people"]) || string.IsNullOrWhiteSpace(req["phone"])) return "请填写联系人和电话！";
            return null;
        }

        void Save(Req req, bool sell)
        {
            if (req.User == null)
            {
                req.Send(Alert("您还没有登录或登录已超时！", "location.href='/login.asp';"));
                return;
            }
            string refusal = Refusal(req, sell);
            if (refusal != null)
            {
                req.Send(Alert(refusal));
                return;
            }
            Listing listing = Store(sell ? "sell" : "cz", req.User, req.Form);
            req.Send(Alert("房源发布成功！编号" + listing.Id, "location.href='" + (sell ? "info_list_shou1.asp" : "info_list_zu1.asp") + "';"));
        }

        void List(Req req, bool sell)
        {
            if (req.User == null)
            {
                req.Send(NotLoggedIn());
                return;
            }
            var sb = new StringBuilder("<table class=\"list\"><tr><th>房源</th><th>发布时间</th></tr>");
            foreach (Listing l in ListOf(req.User, sell ? "sell" : "cz"))
            {
                sb.Append("<tr><td><a href=\"/esf/view_" + (sell ? "shou" : "zu") + ".asp?id=" + l.Id + "\" target=\"_blank\">")
                  .Append(Req.H(l["quyu"] + " " + l["xiaoqu"] + " " + l["shi"] + "室" + l["ting"] + "厅 " + l["mianji"] + "平米 "
                      + (sell ? l["jiage"] + "万元" : l["zujin"] + "元/月")))
                  .Append("</a></td><td>" + l.Posted.ToString("yyyy-MM-dd HH:mm") + "</td></tr>");
            }
            req.Send(Page(sell ? "我的出售信息" : "我的出租信息", sb.Append("</table>").ToString()));
        }
    }
}
