/*
 * Stand-in for www.i0415.cn (忻州房产网), which cannot be reached from here: the login form on
 * fang.i0415.cn, the sale and rental entry forms (addcs.asp, addcz.asp), the photo upload on
 * img.0415f.com, and the member's list and delete pages under www.i0415.cn/User/. One session
 * holds across the i0415.cn hosts; the upload host is another domain and knows no session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SiteStubs
{
    public class I0415Site : Site
    {
        static readonly string[] Kinds = { "cs", "qg", "cz", "qz" };

        public override string[] Hosts { get { return new[] { "fang.i0415.cn", "www.i0415.cn", "img.0415f.com" }; } }
        public override string CookieDomain { get { return ".i0415.cn"; } }

        public override void Handle(Req req)
        {
            string host = req.Url.Host.ToLowerInvariant();
            if (host == "img.0415f.com")
            {
                if (req.Is("/upfile.asp")) Upload(req);
                return;
            }
            if (host == "fang.i0415.cn" && (req.Is("/") || req.Is("/index.asp")))
            {
                req.Send(Html("忻州房产网",
                    "<form name=\"login\" method=\"post\" action=\"http://www.i0415.cn/User/ChkLogin.asp\">" +
                    "用户名：<input type=\"text\" name=\"UserName\" size=\"12\"> 密码：<input type=\"password\" name=\"password\" size=\"12\">" +
                    "<input type=\"checkbox\" name=\"jizhu\" value=\"jz\">记住我 <input type=\"image\" src=\"images/login.gif\" border=\"0\"></form>" +
                    SearchForm()));
                return;
            }
            if (host == "www.i0415.cn" && req.Is("/User/ChkLogin.asp") && req.IsPost)
            {
                Login(req);
                return;
            }
            Match del = Regex.Match(req.Path, "^/User/(cs|qg|cz|qz)fw_del\\.asp$", RegexOptions.IgnoreCase);
            bool add = host == "fang.i0415.cn" && (req.Is("/addcs.asp") || req.Is("/addcz.asp"));
            bool list = host == "www.i0415.cn" && req.Is("/User/FangchanList.asp");
            if (!add && !list && !(host == "www.i0415.cn" && del.Success))
            {
                return;
            }
            if (req.User == null)
            {
                req.Send(Alert("您还没有登录或登录已超时，请先登录！", "location.href='http://fang.i0415.cn/';"));
                return;
            }
            if (add)
            {
                bool sale = req.Is("/addcs.asp");
                if (req.IsPost) Submit(req, sale);
                else req.Send(Member(req.User, sale ? "发布出售/求购信息" : "发布出租/求租信息", EntryForm(sale)));
            }
            else if (list)
            {
                List(req);
            }
            else
            {
                string kind = del.Groups[1].Value.ToLowerInvariant();
                Listing l = Find(req.User, req.Query["id"] ?? "");
                if (l == null || l.Kind != kind)
                {
                    req.Send(Alert("没有找到这条信息，删除失败！", "history.back();"));
                    return;
                }
                Delete(l);
                req.Send(Alert("删除成功！", "location.href='FangchanList.asp?fy=" + kind + "';"));
            }
        }

        void Login(Req req)
        {
            string user = (req.Form["UserName"] ?? "").Trim();
            string password = req.Form["password"] ?? "";
            if (user.Length == 0 || password.Length == 0)
            {
                req.Send(Alert("请输入用户名和密码！", "history.back();"));
            }
            else if (!req.Login(user, password))
            {
                // The stub knows only one account, Server.User, so every other name gets the
                // unknown-user alert, whereas the real site has an account for each of its
                // members.
                req.Send(Alert(user == Server.User ? "密码错误，请重新输入！" : "用户名不存在！", "history.back();"));
            }
            else
            {
                req.Send(Member(user, "会员中心",
                    "<p>我的个人信息：用户名 " + Req.H(user) + (req.Form["jizhu"] == "jz" ? "（已记住登录）" : "") + "</p>" +
                    "<p><a href=\"http://fang.i0415.cn/addcs.asp\">发布出售信息</a> <a href=\"http://fang.i0415.cn/addcz.asp\">发布出租信息</a></p>"));
            }
        }

        /// <summary>The listing form, third on the page; rows are labelled as i0415Post matches them.</summary>
        static string EntryForm(bool sale)
        {
            var sb = new StringBuilder();
            sb.Append("<form name=\"myform\" method=\"post\" action=\"").Append(sale ? "addcs.asp" : "addcz.asp").Append("?act=save\"><table>");
            sb.Append("<tr><td colspan=\"2\">带 * 号为必填项</td></tr>");
            sb.Append(Row("信息种类：", sale ? "<select name=\"fy\"><option value=\"cs\">出售</option><option value=\"qg\">求购</option></select>"
                                            : "<select name=\"fy\"><option value=\"cz\">出租</option><option value=\"qz\">求租</option></select>"));
            sb.Append(Row("所在区域：", Select("quyu", "请选择", "忻府区", "开发区", "天山区", "沙依巴克区", "新市区", "水磨沟区").Replace("value=\"请选择\"", "value=\"\"")));
            sb.Append(Row("小区名称：", Input("xqmc") + " *"));
            sb.Append(Row("建筑面积：", Input("jzmj") + "平方米"));
            sb.Append(Row("户型：", Input("shi") + "室" + Input("ting") + "厅" + Input("wei") + "卫"));
            if (sale)
            {
                sb.Append(Row("房屋总价：", Input("jg") + "万元 *"));
            }
            else
            {
                sb.Append(Row("租金：", Input("zj") + "元/月 * 押金" + Input("yj") + "元"));
                sb.Append(Row("租金交纳：", Select("jnfs", "按月交费", "按季交费", "半年一交", "一年一交")));
            }
            sb.Append(Row("所在楼层：", "第" + Input("lc") + "层 共" + Input("zlc") + "层"));
            sb.Append(Row("使用面积：", Input("symj") + "平方米"));
            sb.Append(Row("房屋朝向：", Select("cx", "东向", "南向", "西向", "北向", "东南向", "西南向", "东北向", "西北向")));
            sb.Append(Row("住宅类别：", Select("lb", "住宅", "公寓", "别墅", "平房", "商住两用")));
            sb.Append(Row("产权状况：", Select("cq", "私产", "公产", "集体产")));
            sb.Append(Row("装修状况：", Select("zx", "无装修", "简单装修", "中档装修", "高档装修")));
            sb.Append(Row("建筑年代：", Input("nd") + "年"));
            sb.Append(Row("建筑方式：", Select("jzfs", "砖混", "钢混", "框架", "砖木", "其他")));
            sb.Append("<tr class=\"font2\"><td>配套设施：</td><td><input type=\"checkbox\" name=\"chkall\" onclick=\"checkAll(this)\">全选<br>");
            foreach (string item in new[] { "暖气", "天然气", "宽带", "床", "空调", "热水器", "电视", "冰箱", "洗衣机", "家具", "车库" })
            {
                sb.Append("<input type=\"checkbox\" name=\"ptss\" value=\"").Append(item).Append("\">").Append(item).Append(' ');
            }
            sb.Append("</td></tr>");
            sb.Append(Row("周边交通：", "<input type=\"text\" name=\"jt\" size=\"40\">"));
            sb.Append(Row("更多详情：", "<textarea name=\"nr\" rows=\"6\" cols=\"50\"></textarea>"));
            sb.Append("<tr><td>房屋图片：</td><td><iframe src=\"http://img.0415f.com/upfile.asp?url=fang.i0415.cn\" width=\"400\" height=\"30\" frameborder=\"0\"></iframe></td></tr>");
            sb.Append(Row("联系人：", Input("lxr")));
            sb.Append(Row("联系电话：", Input("lxdh") + " *"));
            sb.Append(Row("删除密码：", "<input type=\"password\" name=\"scmm\" size=\"12\">"));
            sb.Append("<tr><td colspan=\"2\"><input type=\"hidden\" name=\"picaddr\" value=\"\"><input type=\"submit\" name=\"Submit\" value=\"提交信息\"></td></tr>");
            return sb.Append("</table></form>").ToString();
        }

        void Submit(Req req, bool sale)
        {
            string kind = req.Form["fy"] ?? "";
            string price = req.Form[sale ? "jg" : "zj"] ?? "";
            decimal number;
            string error = null;
            if (!(sale ? new[] { "cs", "qg" } : new[] { "cz", "qz" }).Contains(kind)) error = "信息种类不正确！";
            else if (string.IsNullOrEmpty(req.Form["quyu"])) error = "请选择所在区域！";
            else if (string.IsNullOrWhiteSpace(req.Form["xqmc"])) error = "请填写小区名称！";
            else if (!decimal.TryParse(price, out number) || number <= 0) error = sale ? "请正确填写房屋总价！" : "请正确填写租金！";
            else if (string.IsNullOrWhiteSpace(req.Form["lxdh"])) error = "请填写联系电话！";
            if (error != null)
            {
                req.Send(Alert(error, "history.back();"));
                return;
            }
            Store(kind, req.User, req.Form);
            req.Send(Alert("信息发布成功！", "location.href='http://www.i0415.cn/User/FangchanList.asp?fy=" + kind + "';"));
        }

        /// <summary>The account's listings of one kind, newest first; the list form is the page's third.</summary>
        void List(Req req)
        {
            string kind = (req.Query["fy"] ?? "").ToLowerInvariant();
            if (!Kinds.Contains(kind))
            {
                req.Send(Alert("参数错误！", "history.back();"));
                return;
            }
            var sb = new StringBuilder("<form name=\"listform\" method=\"post\" action=\"FangchanList.asp?fy=" + kind + "\"><table>");
            sb.Append("<tr><td>小区名称</td><td>区域</td><td>价格</td><td>发布时间</td><td>操作</td></tr>");
            List<Listing> mine = ListOf(req.User, kind);
            foreach (Listing l in mine)
            {
                sb.AppendFormat("<tr><td><a href=\"http://fang.i0415.cn/show{0}.asp?id={1}\" target=\"_blank\">{2}</a></td><td>{3}</td><td>{4}</td><td>{5:yyyy-MM-dd HH:mm}</td>" +
                    "<td><a href=\"{0}fw_del.asp?id={1}\" onclick=\"return confirm('确定要删除吗？')\">删除</a></td></tr>",
                    kind, l.Id, Req.H(l["xqmc"]), Req.H(l["quyu"]), Req.H(l["jg"] ?? l["zj"]), l.Posted);
            }
            if (mine.Count == 0)
            {
                sb.Append("<tr><td colspan=\"5\">暂无信息</td></tr>");
            }
            req.Send(Member(req.User, "我的房产信息", sb.Append("</table></form>").ToString()));
        }

        void Upload(Req req)
        {
            string back = req.Query["url"];
            if (string.IsNullOrEmpty(back))
            {
                req.Send(Alert("参数错误！", "history.back();"));
            }
            else if (!req.IsPost)
            {
                req.Send(Html("上传图片", "<form name=\"form1\" method=\"post\" ACTION=\"upfile.asp?act=up&amp;url=" + Req.H(back) +
                    "\" enctype=\"multipart/form-data\"><input type=\"file\" name=\"FILE1\" size=\"20\"> <input type=\"submit\" name=\"Submit\" value=\"上传\"></form>"));
            }
            else
            {
                List<Upload> files;
                if (!req.Files.TryGetValue("FILE1", out files) || files.Count == 0)
                {
                    req.Send(Alert("请选择要上传的图片！", "history.back();"));
                    return;
                }
                string names = string.Join(",", files.Select(f => SaveFile(f, "upfile/" + DateTime.Now.ToString("yyyyMM") + "/")));
                req.Send(Html("上传成功", "<script language=\"javascript\">location.href=\"http://" + back + "/upok.asp?picid=" + names + "\";</script>"));
            }
        }

        static string Row(string label, string controls)
        {
            return "<tr class=\"font2\"><td align=\"right\">" + label + "</td><td>" + controls + "</td></tr>";
        }

        static string Input(string name)
        {
            return "<input type=\"text\" name=\"" + name + "\" size=\"6\">";
        }

        static string Select(string name, params string[] options)
        {
            return "<select name=\"" + name + "\">" + string.Concat(options.Select(o => "<option value=\"" + o + "\">" + o + "</option>")) + "</select>";
        }

        static string SearchForm()
        {
            return "<form name=\"search\" method=\"get\" action=\"http://fang.i0415.cn/search.asp\"><input type=\"text\" name=\"keyword\"><input type=\"submit\" value=\"搜索\"></form>";
        }

        /// <summary>A member page: the greeting, the search and logout forms, then the page's own content.</summary>
        static string Member(string user, string title, string content)
        {
            return Html(title, "<div>欢迎你，" + Req.H(user) + "！</div>" + SearchForm() +
                "<form name=\"logout\" method=\"post\" action=\"http://www.i0415.cn/User/Logout.asp\"><input type=\"submit\" value=\"退出登录\"></form>" + content);
        }

        static string Html(string title, string body)
        {
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=gb2312\"><title>" + title + "</title></head><body>" + body + "</body></html>";
        }

        static string Alert(string message, string then)
        {
            return Html("提示", "<script language=\"javascript\">alert('" + message + "');" + then + "</script>");
        }
    }
}
