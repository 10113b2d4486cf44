/*
 * Stand-in for www.wlmq.com (WlmqPost), utf-8: the login form and the account page with its
 * verification state, the eight post forms (by kind and sale or rent), the sub-area JSON, the
 * photo upload, the submit, the member's list of listings and the delete endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SiteStubs
{
    public class WlmqSite : Site
    {
        /// <summary>Form page number → kind of listing it posts (family-deal).</summary>
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            { "55", "home-sale" }, { "64", "home-rent" }, { "61", "shop-sale" }, { "58", "shop-rent" },
            { "62", "office-sale" }, { "59", "office-rent" }, { "63", "other-sale" }, { "60", "other-rent" },
        };
        static readonly Dictionary<string, string[]> Types = new Dictionary<string, string[]>
        {
            { "home-sale", new[] { "住宅", "别墅", "公寓" } }, { "home-rent", new[] { "整租", "合租" } },
            { "shop", new[] { "临街门面", "商场店铺", "写字楼配套" } }, { "office", new[] { "纯写字楼", "商住楼", "商务中心" } },
            { "other", new[] { "厂房", "仓库", "车位", "其它" } },
        };
        static readonly string[] Trades = { "餐饮美食", "服饰鞋包", "美容美发", "超市零售", "其它" };
        /// <summary>District id → name, and its sub-areas id → name.</summary>
        static readonly string[][] Districts =
        {
            new[] { "1", "天山区", "101", "人民路", "102", "解放路", "109", "其它" },
            new[] { "2", "沙依巴克区", "201", "友好路", "202", "西北路", "209", "其它" },
            new[] { "3", "新市区", "301", "北京路", "309", "其它" },
            new[] { "4", "水磨沟区", "401", "南湖", "409", "其它" },
        };

        public override string[] Hosts { get { return new[] { "www.wlmq.com" }; } }
        public override Encoding Charset { get { return Encoding.UTF8; } }
        /// <summary>Accounts whose account page shows 未认证.</summary>
        public HashSet<string> Unverified { get; } = new HashSet<string>();
        /// <summary>Successful logins so far.</summary>
        public int Logins { get; private set; }

        public override void Handle(Req req)
        {
            if (req.Is("/login.html"))
            {
                Login(req);
            }
            else if (req.Is("/user.html"))
            {
                Send(req, req.User == null ? Tip("请先登录") : "<div class=\"user\">会员：" + Req.H(req.User) + " 认证状态："
                    + (Unverified.Contains(req.User) ? "未认证" : "已认证") + "</div>");
            }
            else if (req.Path.StartsWith("/post/") && Kinds.ContainsKey(req.Path.Substring(6).Replace(".html", "")))
            {
                string cat = req.Path.Substring(6).Replace(".html", "");
                Send(req, req.User == null ? Tip("请先登录") : FormPage(cat, Kinds[cat]));
            }
            else if (req.Is("/global/ajax/son_area.html"))
            {
                string[] d = Districts.FirstOrDefault(x => x[0] == req["area_id"]) ?? new string[2];
                var subs = new List<string>();
                for (int i = 2; i < d.Length; i += 2)
                {
                    subs.Add("\"" + d[i] + "\":\"" + d[i + 1] + "\"");
                }
                req.SendBytes(Charset.GetBytes("{\"sub\":{" + string.Join(",", subs) + "}}"), "application/json; charset=utf-8");
            }
            else if (req.Is("/home/post_info/upload_photo.html"))
            {
                Upload(req);
            }
            else if (req.Is("/home/post_info/save.html") && req.IsPost)
            {
                Save(req);
            }
            else if (req.Is("/info.html"))
            {
                Send(req, req.User == null ? Tip("请先登录") : "<table>" + string.Concat(ListOf(req.User, null).Select(l =>
                    "<tr><td><a href=\"/preview/" + l.Id + ".html\">" + Req.H(l["title"]) + "</a></td><td><a href=\"/home/post_info/edit.html?id="
                    + l.Id + "\">编辑</a> <a href=\"/home/user_info/del.html?comb_id=" + l.Id + "\">删除</a></td></tr>")) + "</table>");
            }
            else if (req.Is("/home/user_info/del.html"))
            {
                Del(req);
            }
        }

        void Login(Req req)
        {
            if (!req.IsPost)
            {
                Send(req, "<form action=\"/login.html\" method=\"post\">用户名：<input type=\"text\" name=\"passport\" value=\"\">"
                    + " 密码：<input type=\"password\" name=\"password\" value=\"\"><input type=\"hidden\" name=\"forward\" value=\"/user.html\">"
                    + "<input type=\"submit\" name=\"dosubmit\" value=\"登录\"></form>");
            }
            else if (string.IsNullOrEmpty(req["passport"]) || string.IsNullOrEmpty(req["password"]))
            {
                Send(req, Tip("请输入用户名和密码"));
            }
            else if (req.Login(req["passport"], req["password"]))
            {
                Logins++;
                Send(req, "<div class=\"infobox\">登录成功，<a href=\"" + Req.H(req["forward"]) + "\">进入会员中心</a></div>");
            }
            else
            {
                Send(req, Tip("用户名或密码错误"));
            }
        }

        string FormPage(string cat, string kind)
        {
            string family = kind.Substring(0, kind.IndexOf('-'));
            bool home = family == "home", sell = kind.EndsWith("sale");
            var sb = new StringBuilder("<form action=\"/home/post_info/save.html\" method=\"post\"><table>");
            sb.Append(Row("信息标题", "<input type=\"text\" name=\"title\" value=\"\">"));
            sb.Append(Row("房屋类别", Select("type", Types[home ? kind : family])));
            if (family == "shop")
            {
                sb.Append(Row("经营行业", Select("trade", Trades)));
            }
            sb.Append(Row(family == "other" ? "名称" : "小区名称", "<input type=\"text\" name=\"comm_name\" value=\"\">"));
            sb.Append(Row("所在区域", "<select name=\"area_id\"><option value=\"\">请选择</option>"
                + string.Concat(Districts.Select(d => "<option value=\"" + d[0] + "\">" + d[1] + "</option>"))
                + "</select><select name=\"son_area\"><option value=\"\">请选择</option></select>"));
            if (home)
            {
                sb.Append(Row("户型", Select("room", "一室", "二室", "三室", "四室", "五室以上")));
            }
            if (family != "other")
            {
                sb.Append(Row("所在楼层", "<input type=\"text\" name=\"floor\" value=\"\">"));
            }
            if (home || family == "office")
            {
                sb.Append(Row("总层数", "<input type=\"text\" name=\"floors\" value=\"\">"));
                sb.Append(Row("装修情况", Select("decoration", "毛坯", "简单装修", "中等装修", "精装修", "豪华装修")));
            }
            if (home && sell)
            {
                sb.Append(Row("建筑年代", "<input type=\"text\" name=\"build_year\" value=\"\">"));
            }
            sb.Append(Row("建筑面积", "<input type=\"text\" name=\"acreage\" value=\"\"> ㎡"));
            sb.Append(sell ? Row("总价", "<input type=\"text\" name=\"price\" value=\"\"> 万元")
                : family == "office" ? Row("日租金", "<input type=\"text\" name=\"price\" value=\"\"> 元/㎡·天")
                : Row("租金", "<input type=\"text\" name=\"price\" value=\"\"> 元/月"));
            sb.Append(Row("备注", "<textarea name=\"content\"></textarea>"));
            sb.Append(Row("联系方式", "<textarea name=\"contact\"></textarea>"));
            sb.Append("</table><input type=\"hidden\" name=\"cat_id\" value=\"" + cat + "\"><input type=\"submit\" name=\"dosubmit\" value=\"发布\"></form>");
            return sb.ToString();
        }

        void Upload(Req req)
        {
            Upload file = req.File("info_photo");
            string error = req.User == null ? "请先登录" : file == null || file.Data.Length == 0 ? "请选择图片"
                : (file.ContentType ?? "").StartsWith("image/") ? null : "只能上传图片";
            if (error != null)
            {
                Send(req, "<script type=\"text/javascript\">alert('" + error + "');</script>");
                return;
            }
            string path = SaveFile(file, "/upload/info/");
            Send(req, "<script type=\"text/javascript\">parent.UploadCallBack(\"info_photo\",\"" + Files.Count + "\",\"上传成功\",\"" + path + "\");</script>");
        }

        void Save(Req req)
        {
            string kind;
            Kinds.TryGetValue(req["cat_id"] ?? "", out kind);
            string[] d = Districts.FirstOrDefault(x => x[0] == req["area_id"]);
            double price;
            string error = req.User == null ? "请先登录"
                : kind == null ? "信息类别错误"
                : string.IsNullOrEmpty(req["title"]) ? "请填写信息标题"
                : string.IsNullOrEmpty(req["comm_name"]) ? (kind.StartsWith("other") ? "请填写名称" : "请填写小区名称")
                : d == null || !d.Where((x, i) => i >= 2 && i % 2 == 0).Contains(req["son_area"]) ? "请选择所在区域"
                : !double.TryParse(req["price"], out price) || price <= 0 ? "请填写价格"
                : (req.Form.GetValues("info_images[]") ?? new string[0]).Any(p => !Files.ContainsKey(p)) ? "图片不存在，请重新上传"
                : null;
            if (error != null)
            {
                Send(req, Tip(error));
                return;
            }
            Listing l = Store(kind, req.User, req.Form);
            Send(req, "<div class=\"infobox\">发布成功！信息编号 " + l.Id + "，<a href=\"/info.html\">管理我的信息</a></div>");
        }

        void Del(Req req)
        {
            if (req.User == null)
            {
                Send(req, Tip("请先登录"));
                return;
            }
            Listing l = Find(req.User, req["comb_id"]);
            if (l == null)
            {
                Send(req, Tip("信息不存在或已删除"));
            }
            else if (req["confirm"] != "2")
            {
                Send(req, "<form action=\"/home/user_info/del.html\" method=\"post\">确定删除“" + Req.H(l["title"]) + "”？<input type=\"hidden\" name=\"comb_id\" value=\""
                    + l.Id + "\"><input type=\"hidden\" name=\"confirm\" value=\"2\"><input type=\"submit\" value=\"删除\"></form>");
            }
            else
            {
                Delete(l);
                Send(req, "<div class=\"infobox\">删除成功</div>");
            }
        }

        static string Row(string label, string control)
        {
            return "<tr><td>" + label + "：</td><td>" + control + "</td></tr>";
        }

        static string Select(string name, params string[] options)
        {
            return "<select name=\"" + name + "\"><option value=\"\">请选择</option>" + string.Concat(options.Select(o => "<option>" + o + "</option>")) + "</select>";
        }

        static string Tip(string message)
        {
            return "<div class=\"tip_warning\">" + Req.H(message) + "</div>";
        }

        static void Send(Req req, string body)
        {
            req.Send("<html><head><meta charset=\"utf-8\"><title>乌鲁木齐网</title></head><body>" + body + "</body></html>");
        }
    }
}
