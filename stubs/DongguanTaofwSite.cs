/*
 * Stand-in for www.tao0769.com and user.tao0769.com (东莞淘房网), which cannot be reached from
 * here. Written from what DongguanTaofw reads and sends: the quick-login form on www, a frameset
 * answer after login, the member pages on user (one session cookie for both hosts), the sale and
 * rent forms, the photo upload and the member's listing pages.
 */
using System;
using System.Linq;
using System.Text;

namespace SiteStubs
{
    /// <summary>
    /// Only the one account named by Server.User is known here, so any other name is refused as
    /// unknown, whereas the real site has an account for each registered member.
    /// </summary>
    public class DongguanTaofwSite : Site
    {
        const string Www = "http://www.tao0769.com/";
        const string Member = "http://user.tao0769.com/";
        static readonly string[] Districts = { "莞城区", "南城区", "东城区", "万江区", "虎门镇", "长安镇", "常平镇", "塘厦镇" };
        static readonly string[] Payments = { "押一付一", "押一付三", "押二付三", "半年付", "年付" };
        static readonly string[] BuildTypes = { "多层", "小高层", "高层", "别墅", "平房" };
        static readonly string[] Fitments = { "毛坯", "简装", "中装", "精装", "豪装" };
        static readonly string[] Orients = { "东", "南", "西", "北", "南北", "东西", "东南", "西南" };
        static readonly string[] Facilities = { "床", "空调", "热水器", "宽带", "暖气", "天然气", "电视", "冰箱", "洗衣机" };

        public override string[] Hosts
        {
            get { return new[] { "www.tao0769.com", "user.tao0769.com" }; }
        }

        /// <summary>The session made on www is also the member's session on user.</summary>
        public override string CookieDomain
        {
            get { return ".tao0769.com"; }
        }

        public override void Handle(Req req)
        {
            if (req.Url.Host.ToLowerInvariant() == "www.tao0769.com")
            {
                if (req.Is("/user_login.asp"))
                {
                    if (req.IsPost)
                    {
                        Login(req);
                    }
                    else
                    {
                        req.Send(Page("会员登录", "<form id=\"quickLoginForm\" name=\"quickLoginForm\" method=\"post\" action=\"user_login.asp?act=login\">"
                            + "用户名：<input type=\"text\" name=\"username\"> 密码：<input type=\"password\" name=\"pass\"> "
                            + "<input type=\"submit\" name=\"Submit\" value=\"登录\"></form>"));
                    }
                }
                return;
            }
            if (req.User == null)
            {
                req.Send(Script("alert('您还没有登录或登录已超时，请重新登录！');top.location.href='" + Www + "user_login.asp';"));
                return;
            }
            string page = req.Path.ToLowerInvariant();
            switch (page)
            {
                case "/left.asp":
                    req.Send(Page("管理菜单", "<a href=\"sale_add.asp\" target=\"main\">发布出售</a><br><a href=\"zf_add.asp\" target=\"main\">发布出租</a><br>"
                        + "<a href=\"sale.asp\" target=\"main\">出售管理</a><br><a href=\"zf.asp\" target=\"main\">出租管理</a>"));
                    break;
                case "/main.asp":
                    req.Send(Page("会员中心", "欢迎您，" + Req.H(req.User) + "！您有出售房源 " + ListOf(req.User, "sale").Count
                        + " 条，出租房源 " + ListOf(req.User, "zf").Count + " 条。"));
                    break;
                case "/sale_add.asp":
                case "/zf_add.asp":
                    bool rent = page == "/zf_add.asp";
                    if (req.IsPost && req.Query["act"] == "save")
                    {
                        Save(req, rent);
                    }
                    else
                    {
                        req.Send(Page(rent ? "发布出租" : "发布出售", AddForm(rent)));
                    }
                    break;
                case "/upfile_flash.asp":
                    if (req.IsPost)
                    {
                        Upload(req);
                    }
                    break;
                case "/sale.asp":
                case "/zf.asp":
                    string kind = page.Substring(1, page.Length - 5);
                    var rows = new StringBuilder("<table><tr><th>编号</th><th>标题</th><th>价格</th><th>发布时间</th><th>操作</th></tr>");
                    foreach (Listing l in ListOf(req.User, kind))
                    {
                        rows.Append("<tr><td>" + l.Id + "</td><td>" + Req.H(l["title"]) + "</td><td>" + Req.H(l["price"]) + Req.H(l["danwei"])
                            + "</td><td>" + l.Posted.ToString("yyyy-MM-dd HH:mm") + "</td><td><a href=\"" + kind + ".asp?act=del&amp;id=" + l.Id
                            + "\" onclick=\"return confirm('确定要删除吗？')\">删除</a></td></tr>");
                    }
                    req.Send(Page(kind == "zf" ? "出租管理" : "出售管理", rows + "</table>"));
                    break;
            }
        }

        /// <summary>A refusal is a script with the reason after \n·; success is the frameset of the member pages.</summary>
        void Login(Req req)
        {
            string user = (req["username"] ?? string.Empty).Trim();
            string reason = null;
            if (user.Length == 0)
            {
                reason = "请输入用户名！";
            }
            else if (string.IsNullOrEmpty(req["pass"]))
            {
                reason = "请输入密码！";
            }
            else if (user != Server.User)
            {
                reason = "用户名不存在！";
            }
            else if (!req.Login(user, req["pass"]))
            {
                reason = "密码错误，请重新输入！";
            }
            if (reason != null)
            {
                req.Send(Script("alert('登录失败：\\n·" + reason + "');history.back();"));
                return;
            }
            req.Send("<html><head><title>" + Req.H(user) + " - 会员管理[后台]</title></head><frameset cols=\"180,*\">"
                + "<frame name=\"left\" src=\"" + Member + "left.asp\"><frame name=\"main\" src=\"" + Member + "main.asp\"></frameset></html>");
        }

        /// <summary>The sale or rent form, its rows labelled as WriteFormHandler matches them.</summary>
        static string AddForm(bool rent)
        {
            var sb = new StringBuilder("<form name=\"addform\" method=\"post\" action=\"" + (rent ? "zf_add.asp" : "sale_add.asp") + "?act=save\"><table>");
            Row(sb, "所属区域：", Select("quyu", Districts, "请选择区域"));
            Row(sb, "房源标题：", "<input type=\"text\" name=\"title\" maxlength=\"20\">");
            Row(sb, "小区地址：", "<input type=\"text\" name=\"xiaoqu\">");
            Row(sb, "户型：", "<input name=\"shi\" size=\"2\">室<input name=\"ting\" size=\"2\">厅<input name=\"wei\" size=\"2\">卫");
            if (rent)
            {
                Row(sb, "租金：", "<input name=\"price\" size=\"8\">" + Select("danwei", new[] { "元/月", "元/天" }, null)
                    + " 付款方式：" + Select("fukuan", Payments, "请选择"));
            }
            else
            {
                Row(sb, "售价：", "<input name=\"price\" size=\"8\">" + Select("danwei", new[] { "元/平米", "万元", "万元/套" }, null));
            }
            Row(sb, "楼层：", "第<input name=\"louceng\" size=\"3\">层 共<input name=\"zlouceng\" size=\"3\">层");
            string looks = " 装修：" + Select("zhuangxiu", Fitments, "请选择") + " 朝向：" + Select("chaoxiang", Orients, "请选择");
            Row(sb, "建筑面积：", "<input name=\"mianji\" size=\"6\">平方米" + (rent ? " 类型：" + Select("leixing", BuildTypes, "请选择") + looks : ""));
            Row(sb, "建筑年代：", "<input name=\"niandai\" size=\"4\">年" + (rent ? "" : looks));
            Row(sb, "房屋配置：", string.Concat(Facilities.Select(f => "<input type=\"checkbox\" name=\"peizhi\" value=\"" + f + "\">" + f + " ")));
            Row(sb, "房源图片：", string.Concat(new[] { "pic5", "pic", "pic1", "pic2", "pic3", "pic4" }.Select(p => "<input type=\"text\" name=\"" + p + "\" readonly>")));
            Row(sb, "详细内容：", "<textarea name=\"content\" rows=\"8\" cols=\"60\"></textarea>");
            Row(sb, "", "<input type=\"submit\" name=\"Submit\" value=\"提交\">");
            return sb + "</table></form>";
        }

        /// <summary>Stores the listing, or answers the first thing the site refuses after \n·.</summary>
        void Save(Req req, bool rent)
        {
            string title = (req["title"] ?? string.Empty).Trim();
            string error = null;
            int price;
            if (!Districts.Contains(req["quyu"]))
            {
                error = "请选择所属区域！";
            }
            else if (title.Length == 0)
            {
                error = "请填写房源标题！";
            }
            else if (title.Length > 20)
            {
                error = "房源标题不能超过20个字！";
            }
            else if (string.IsNullOrEmpty((req["xiaoqu"] ?? string.Empty).Trim()))
            {
                error = "请填写小区地址！";
            }
            else if (!int.TryParse(req["price"], out price) || price <= 0)
            {
                error = (rent ? "租金" : "售价") + "必须是大于0的整数！";
            }
            if (error != null)
            {
                req.Send(Script("alert('发布失败：\\n·" + error + "');history.back();"));
                return;
            }
            Listing listing = Store(rent ? "zf" : "sale", req.User, req.Form);
            req.Send(Page("操作成功", "操作成功！房源编号 " + listing.Id + "，<a href=\"" + (rent ? "zf" : "sale") + ".asp\">返回管理</a>"));
        }

        /// <summary>Keeps file1 and hands its address to the form field named by FormName/EditName.</summary>
        void Upload(Req req)
        {
            Upload file = req.File("file1");
            string allowed = req["filelx"] ?? "jpg";
            string ext = System.IO.Path.GetExtension(file == null ? "" : file.FileName ?? "").TrimStart('.').ToLowerInvariant();
            if (file == null || file.Data.Length == 0)
            {
                req.Send(Script("alert('请选择要上传的文件！');history.back();"));
                return;
            }
            if (!allowed.Split('|').Contains(ext))
            {
                req.Send(Script("alert('只能上传" + allowed + "格式的文件！');history.back();"));
                return;
            }
            string path = SaveFile(file, req["filepath"] ?? "uploadpic/");
            req.Send(Script("parent.document." + req["FormName"] + "." + req["EditName"] + ".value='" + path + "';"));
        }

        static void Row(StringBuilder sb, string label, string controls)
        {
            sb.Append("<tr><td align=\"right\">" + label + "</td><td>" + controls + "</td></tr>");
        }

        static string Select(string name, string[] options, string prompt)
        {
            return "<select name=\"" + name + "\">" + (prompt == null ? "" : "<option value=\"\">" + prompt + "</option>")
                + string.Concat(options.Select(o => "<option value=\"" + o + "\">" + o + "</option>")) + "</select>";
        }

        static string Page(string title, string body)
        {
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=gb2312\"><title>" + title
                + " - 东莞淘房网</title></head><body>" + body + "</body></html>";
        }

        static string Script(string js)
        {
            return "<html><body><script language=\"javascript\">" + js + "</script></body></html>";
        }
    }
}
