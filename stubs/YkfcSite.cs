/*
 * Stand-in for www.ykfc.net (gb2312), written from what YkfcPost reads and sends: the login page
 * (its third form), the sale and rental forms cs.php / cz.php (their third form, rows labelled as
 * PostHouseData matches them), the submit answer with its fallback redirect to the member list,
 * and the member lists cs_view.php / cz_view.php (xx[] boxes, refresh by sid, delete by delall).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SiteStubs
{
    public class YkfcSite : Site
    {
        static readonly string[] Districts = { "天山区", "沙依巴克区", "新市区", "水磨沟区", "头屯河区", "米东区" };
        static readonly string[] Kinds = { "住宅", "别墅", "商铺", "写字楼", "厂房", "车库" };
        static readonly string[] Structures = { "砖混", "钢混", "框架", "砖木", "其它" };
        static readonly string[] Fitments = { "无装修", "简单装修", "中档装修", "精装修", "豪华装修" };
        static readonly string[] SaleFacilities = { "暖气", "天然气", "宽带", "有线电视", "电话", "车位", "地下室" };
        static readonly string[] RentFacilities = { "床", "空调", "热水器", "冰箱", "洗衣机", "电视", "宽带", "暖气" };

        public override string[] Hosts { get { return new[] { "www.ykfc.net" }; } }

        public override void Handle(Req req)
        {
            if (req.Is("/hy/login.php"))
            {
                Login(req);
            }
            else if (req.Is("/hy/cs.php") || req.Is("/hy/cz.php"))
            {
                string kind = req.Path.Substring(4, 2);
                if (req.User == null)
                {
                    req.Send(Alert("您还没有登录，请先登录！", "login.php"));
                }
                else if (req.IsPost)
                {
                    Submit(req, kind);
                }
                else
                {
                    req.Send(Page("发布" + (kind == "cs" ? "出售" : "出租") + "信息", Header() + ListingForm(kind)));
                }
            }
            else if (req.Is("/hy/cs_view.php") || req.Is("/hy/cz_view.php"))
            {
                string kind = req.Path.Substring(4, 2);
                if (req.User == null)
                {
                    req.Send(Alert("您还没有登录，请先登录！", "login.php"));
                }
                else
                {
                    MemberList(req, kind);
                }
            }
        }

        void Login(Req req)
        {
            if (!req.IsPost)
            {
                req.Send(Page("会员登录", Header()
                    + "<form name=\"login\" method=\"post\" action=\"login.php\"><input type=\"hidden\" name=\"act\" value=\"login\">"
                    + "用户名：<input type=\"text\" name=\"username\"> 密码：<input type=\"password\" name=\"password\">"
                    + " <input type=\"submit\" name=\"Submit\" value=\"登录\"></form>"));
            }
            else if (req.Login(req["username"], req["password"]))
            {
                req.Send(Page("会员中心", "<p>欢迎您，" + Req.H(req.User) + "！</p><p><a href=\"cs.php\">发布出售</a> <a href=\"cz.php\">发布出租</a></p>"
                    + "<p><a href=\"index.php\">登陆后台管理</a></p>"));
            }
            else
            {
                req.Send(Alert("用户名或密码错误！", null));
            }
        }

        /// <summary>Two forms ahead of the one a publisher takes, as on every page of the site.</summary>
        static string Header()
        {
            return "<form name=\"search\" method=\"get\" action=\"/search.php\"><input type=\"text\" name=\"keyword\"> <input type=\"submit\" value=\"搜索\"></form>"
                + "<form name=\"bh\" method=\"get\" action=\"/sell_view.php\">房源编号：<input type=\"text\" name=\"id\"> <input type=\"submit\" value=\"查询\"></form>";
        }

        static string ListingForm(string kind)
        {
            bool sale = kind == "cs";
            var sb = new StringBuilder();
            sb.Append("<form name=\"form1\" method=\"post\" action=\"" + kind + ".php?action=save\"><table>");
            Row(sb, "所在区域：", Select("quyu", new[] { "请选择" }.Concat(Districts), true) + " 是否临街：" + Select("linjie", new[] { "否", "是" }, false));
            Row(sb, "小区名称：", Input("xqmc"));
            Row(sb, "详细地址：", Input("address"));
            Row(sb, sale ? "出售价格：" : "租　　金：", Input("price") + (sale ? " 万元" : " 元/月"));
            Row(sb, "朝　　向：", Select("cx", new[] { "请选择", "东", "南", "西", "北", "东南", "西南", "东北", "西北", "南北" }, true));
            Row(sb, "房屋类型：", Select("fwlx", Kinds, false));
            Row(sb, "建筑面积：", Input("mianji") + " 平方米");
            Row(sb, "户　　型：", Select("shi", Numbers(1, 9), false) + "室" + Select("ting", Numbers(0, 5), false) + "厅" + Select("wei", Numbers(0, 5), false) + "卫");
            Row(sb, "楼　　层：", "第" + Select("louceng", Numbers(1, 40), false) + "层 共" + Select("zongceng", Numbers(1, 40), false) + "层");
            Row(sb, "建筑时间：", Select("jzsj", Numbers(1980, 2024).Reverse(), false) + "年");
            Row(sb, "建筑结构：", Select("jzjg", Structures, false));
            Row(sb, "装修程度：", string.Concat(Fitments.Select((f, i) => "<input type=\"radio\" name=\"zxcd\" value=\"" + i + "\"" + (i == 0 ? " checked" : "") + ">" + f + " ")));
            Row(sb, sale ? "基础设施：" : "配套设备：", string.Concat((sale ? SaleFacilities : RentFacilities).Select(f => "<input type=\"checkbox\" name=\"ss[]\" value=\"" + f + "\">" + f + " ")));
            Row(sb, "有 效 期：", Select("LimitDate", new[] { "1个月", "3个月", "6个月" }, false));
            Row(sb, "联 系 人：", Input("man"));
            Row(sb, "联系电话：", Input("tel"));
            Row(sb, "房源描述：", "<textarea name=\"house_ms\" rows=\"6\" cols=\"60\"></textarea>");
            Row(sb, "", "<input type=\"submit\" name=\"Submit\" value=\"提交\"> <input type=\"reset\" name=\"重置\" value=\"重置\">");
            return sb.Append("</table></form>").ToString();
        }

        void Submit(Req req, string kind)
        {
            decimal price;
            string error = string.IsNullOrEmpty(req.Form["quyu"]) ? "请选择所在区域！"
                : string.IsNullOrWhiteSpace(req.Form["xqmc"]) ? "请填写小区名称！"
                : !decimal.TryParse(req.Form["price"], out price) || price <= 0 ? "请正确填写" + (kind == "cs" ? "出售价格" : "租金") + "！"
                : null;
            if (error != null)
            {
                req.Send(Alert(error, null));
                return;
            }
            Store(kind, req.User, req.Form);
            req.Send("<html><body><script>alert('发布成功！');if(confirm('是否继续发布？')) window.location.href='" + kind
                + ".php'; else window.location.href='" + kind + "_view.php';</script></body></html>");
        }

        void MemberList(Req req, string kind)
        {
            string script = null;
            if (req["sid"] != null)
            {
                Listing listing = Find(req.User, req["sid"]);
                if (listing != null && listing.Kind == kind)
                {
                    Refresh(listing);
                    script = "刷新成功！";
                }
                else
                {
                    script = "没有找到该房源！";
                }
            }
            else if (req.IsPost && req.Form["act"] == "delall")
            {
                var gone = (req.Form.GetValues("xx[]") ?? new string[0]).Select(id => Find(req.User, id)).Where(l => l != null && l.Kind == kind).ToList();
                gone.ForEach(Delete);
                script = gone.Count == 0 ? "请选择要删除的房源！" : "删除成功！";
            }
            var sb = new StringBuilder(Header());
            sb.Append("<form name=\"del\" method=\"post\" action=\"" + kind + "_view.php\"><table>");
            sb.Append("<tr><td><input type=\"checkbox\" name=\"chkall\">全选</td><td>小区</td><td>价格</td><td>更新时间</td><td>操作</td></tr>");
            foreach (Listing l in ListOf(req.User, kind))
            {
                sb.Append("<tr><td><input type=\"checkbox\" name=\"xx[]\" value=\"" + l.Id + "\"></td><td><a href=\"/" + (kind == "cs" ? "sell" : "hire") + "_view.php?id=" + l.Id + "\">"
                    + Req.H(l["xqmc"]) + "</a></td><td>" + Req.H(l["price"]) + "</td><td>" + (l.Refreshed ?? l.Posted).ToString("yyyy-MM-dd HH:mm")
                    + "</td><td><a href=\"" + kind + "_view.php?sid=" + l.Id + "&amp;page=1\">刷新</a></td></tr>");
            }
            sb.Append("</table><input type=\"hidden\" name=\"page1\" value=\"1\"><input type=\"hidden\" name=\"act\" value=\"delall\"><input type=\"submit\" name=\"Submit2\" value=\"删 除\"></form>");
            if (script != null)
            {
                sb.Append("<script>alert('" + script + "');</script>");
            }
            req.Send(Page((kind == "cs" ? "出售" : "出租") + "房源管理", sb.ToString()));
        }

        static void Row(StringBuilder sb, string label, string controls)
        {
            sb.Append("<tr><td>").Append(label).Append("</td><td>").Append(controls).Append("</td></tr>");
        }

        static string Input(string name)
        {
            return "<input type=\"text\" name=\"" + name + "\" value=\"\">";
        }

        static string Select(string name, IEnumerable<string> options, bool firstEmpty)
        {
            return "<select name=\"" + name + "\">" + string.Concat(options.Select((o, i) =>
                "<option value=\"" + (firstEmpty && i == 0 ? "" : Req.H(o)) + "\">" + Req.H(o) + "</option>")) + "</select>";
        }

        static IEnumerable<string> Numbers(int from, int to)
        {
            return Enumerable.Range(from, to - from + 1).Select(n => n.ToString());
        }

        static string Page(string title, string body)
        {
            return "<html><head><title>" + title + " - 营口房产网</title></head><body>" + body + "</body></html>";
        }

        static string Alert(string message, string location)
        {
            return "<html><body><script>alert('" + message + "');" + (location == null ? "history.back();" : "location.href='" + location + "';") + "</script></body></html>";
        }
    }
}
