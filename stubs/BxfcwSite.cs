/*
 * Stand-in for www.bxfcw.com and www.wlmqf.com, which run the same site software and cannot be
 * reached from here. Written from what BxfcwPost and XJWlmqfPost read and send: the login form
 * (loginsure.asp), the sale form (adduserout.asp) and the two rent forms (adduserhack.asp, which
 * takes photos, and adduserhz.asp, which does not), each the page's second form; the photo upload
 * (Upfile_Pic.asp), the six-digit posting captcha (/number/captcha.asp) and the member's lists
 * (manageuserout/hack/hz.asp) linking each listing through outshow.asp, show.asp or hzshow.asp.
 * A listing is stored with the kind of its form: "out", "hack" or "hz".
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SiteStubs
{
    public abstract class BxfcwSoftware : Site
    {
        static readonly string[] Kinds = { "out", "hack", "hz" };
        const string NoSession = "您还没有登录或登录已超时，请重新登录！";

        protected abstract string Name { get; }
        protected abstract string City { get; }
        protected abstract string[] Districts { get; }

        public override void Handle(Req req)
        {
            string page = req.Path.TrimStart('/').ToLowerInvariant();
            if (page == "loginsure.asp")
            {
                Login(req);
                return;
            }
            if (page == "number/captcha.asp")
            {
                req.SendCaptcha(6, "0123456789");
                return;
            }
            if (req.User == null)
            {
                // Member pages without a session: no form labels, the reason in the last script.
                req.Send(Page(SearchForm + Script("alert('" + NoSession + "');location='loginsure.asp';")));
                return;
            }
            if (page == "usermain.asp")
            {
                req.Send(Page(Nav(req) + "<p>会员中心：请选择要发布或管理的房源。</p>"));
                return;
            }
            if (page == "upfile_pic.asp" && req.IsPost)
            {
                Upload(req);
                return;
            }
            foreach (string kind in Kinds)
            {
                if (page == "adduser" + kind + ".asp")
                {
                    if (req.IsPost)
                    {
                        Submit(req, kind);
                    }
                    else
                    {
                        req.Send(Page(Nav(req) + SearchForm + "<form name='myform' method='post' action='adduser" + kind + ".asp'><table>"
                            + Rows(kind) + "</table></form>"));
                    }
                    return;
                }
                if (page == "manageuser" + kind + ".asp")
                {
                    List(req, kind);
                    return;
                }
            }
        }

        void Login(Req req)
        {
            if (!req.IsPost)
            {
                req.Send(Page("<form name='login' method='post' action='loginsure.asp'><table>"
                    + Row("用户名：", In("name", 16)) + Row("密　码：", "<input type='password' name='pwd' size='16'>")
                    + Row("", "<input type='submit' value='登录'>") + "</table></form>"));
            }
            else if (req.Login(req.Form["name"], req.Form["pwd"]))
            {
                req.Send(Page(Script("location='usermain.asp';")));
            }
            else
            {
                req.Send(Page(Script("alert('用户名或密码错误！');history.back();")));
            }
        }

        /// <summary>The form's rows, labelled as the publishers' WriteForm matches them.</summary>
        string Rows(string kind)
        {
            var sb = new StringBuilder("<tr><td colspan='2'>" + Name + " - " + (kind == "out" ? "发布出售信息" : kind == "hack" ? "发布出租信息" : "发布合租信息") + "</td></tr>");
            string districts = Sel("qx", Districts) + "<select name='jd'><option value=''>请选择路段</option></select>";
            if (kind == "hz")
            {
                sb.Append(Row("自身状况：", Sel("zk", "我有房", "我无房")));
                sb.Append(Row("区　　域：", districts));
                sb.Append(Row("希望区域地址：", In("dz", 30)));
            }
            else
            {
                sb.Append(kind == "out" ? Row("区　　域：", districts) : Row("城　　市：", Sel("city", City) + Sel("qx", Districts)));
            }
            sb.Append(Row("所在小区：", In("xq", 20)));
            if (kind != "hz")
            {
                sb.Append(Row("地理位置：", In("dz", 30)));
            }
            sb.Append(Row("房　　型：", Sel("shi", "1", "2", "3", "4", "5", "6") + "室" + Sel("ting", "0", "1", "2", "3", "4") + "厅"
                + Sel("wei", "0", "1", "2", "3") + "卫"));
            sb.Append(Row("物业类型：", Sel("lx", "多层", "小高层", "高层", "别墅", "平房", "商铺", "写字楼")
                + " 朝向：" + Sel("cx", "东", "南", "西", "北", "南北", "东西", "东南", "西南")));
            if (kind == "out")
            {
                sb.Append(Row("建筑面积：", In("mj", 8) + "平方米"));
                sb.Append(Row("使用面积：", In("symj", 8) + "平方米"));
                sb.Append(Row("建筑年代：", In("nd", 6) + "年"));
            }
            else
            {
                sb.Append(Row("建筑面积：", In("mj", 8) + "平方米 " + (kind == "hack" ? "建筑年代：" + In("nd", 6) + "年" : "所在楼层：" + In("lc", 4) + "层")));
            }
            if (kind != "hz")
            {
                sb.Append(Row("楼　　层：", "第" + In("lc", 4) + "层 共" + In("zlc", 4) + "层"));
            }
            if (kind == "hack")
            {
                sb.Append(Row("配套设施：", string.Concat(new[] { "床", "衣柜", "空调", "热水器", "宽带", "暖气", "天然气", "电视", "冰箱", "洗衣机" }
                    .Select(s => "<input type='checkbox' name='ss' value='" + s + "'>" + s + " "))));
            }
            sb.Append(Row("装修程度：", Sel("zx", "毛坯", "简装", "中装", "精装", "豪装")));
            sb.Append(kind == "out" ? Row("出售价格：", In("jg", 8) + "万元") : Row("租　　金：", In("zj", 8) + "元/月"));
            sb.Append(Row("联 系 人：", In("lxr", 12)) + Row("手　　机：", In("sj", 14)) + Row("QQ：", In("qq", 14)));
            sb.Append(Row("有 效 期：", In("yxq", 4) + "天"));
            if (kind == "hz")
            {
                // This form keeps the remarks box in the row after its label.
                sb.Append(Row("备　　注：", "（限150字）") + Row("", "<textarea name='sm' cols='50' rows='5'></textarea>"));
            }
            else
            {
                sb.Append(Row("备　　注：", "<textarea name='bz' cols='50' rows='5'></textarea>"));
                sb.Append(Row("房屋图片：", "<input type='hidden' name='img' value=''>上传后自动填入，最多6张"));
            }
            sb.Append(Row("验 证 码：", In("yzm", 6) + "<img src='/number/captcha.asp?id=1' alt='看不清？点击换一张'>"));
            sb.Append(Row("", "<input type='submit' name='Submit' value='提交'>"));
            return sb.ToString();
        }

        void Submit(Req req, string kind)
        {
            if (!req.CaptchaOk(req.Form["yzm"], false))
            {
                req.Send(Page(Script("alert('验证码错误，请返回重新输入验证码！');history.back();")));
                return;
            }
            string price = kind == "out" ? "jg" : "zj";
            string refusal = string.IsNullOrWhiteSpace(req.Form["xq"]) ? "请填写所在小区！"
                : !Positive(req.Form["mj"]) ? "请正确填写建筑面积！"
                : !Positive(req.Form[price]) ? (kind == "out" ? "请正确填写出售价格！" : "请正确填写租金！")
                : string.IsNullOrWhiteSpace(req.Form["lxr"]) ? "请填写联系人！"
                : string.IsNullOrWhiteSpace(req.Form["sj"]) ? "请填写手机号码！" : null;
            if (refusal != null)
            {
                req.Send(Page(Script("alert('" + refusal + "');history.back();")));
                return;
            }
            var fields = new NameValueCollection(req.Form);
            fields.Remove("yzm");
            fields.Remove("Submit");
            Store(kind, req.User, fields);
            req.Send(Page(Script("alert('信息发布成功！');location='manageuser" + kind + ".asp';")));
        }

        void Upload(Req req)
        {
            Upload file = req.File("FileName");
            if (file == null || file.Data.Length == 0 || !(file.ContentType ?? "").StartsWith("image/"))
            {
                req.Send(Page(Script("alert('请选择要上传的图片！');history.back();")));
                return;
            }
            string path = SaveFile(file, "UploadFile/");
            req.Send(Page("图片上传成功！" + Script("parent.document.myform.img.value='" + path + "';")));
        }

        void List(Req req, string kind)
        {
            string show = kind == "hack" ? "show.asp" : kind + "show.asp";
            var sb = new StringBuilder(Nav(req) + "<table><tr><td>编号</td><td>房源</td><td>价格</td><td>发布时间</td></tr>");
            foreach (Listing l in ListOf(req.User, kind))
            {
                sb.AppendFormat("<tr><td>{0}</td><td><a href='{1}?id={0}' target='_blank'>{2} {3}室{4}厅</a></td><td>{5}</td><td>{6:yyyy-MM-dd HH:mm}</td></tr>",
                    l.Id, show, Req.H(l["xq"]), Req.H(l["shi"]), Req.H(l["ting"]), Req.H(l[kind == "out" ? "jg" : "zj"]), l.Posted);
            }
            req.Send(Page(sb + "</table>"));
        }

        static bool Positive(string value)
        {
            double d;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d > 0;
        }

        string Page(string body)
        {
            return "<html><head><meta http-equiv='Content-Type' content='text/html; charset=gb2312'><title>" + Name + "</title></head><body>"
                + body + "</body></html>";
        }

        static string Nav(Req req)
        {
            return "<div>欢迎您，" + Req.H(req.User) + " | <a href='usermain.asp'>会员中心</a> | <a href='adduserout.asp'>发布出售</a> | "
                + "<a href='adduserhack.asp'>发布出租</a> | <a href='adduserhz.asp'>发布合租</a> | <a href='manageuserout.asp'>管理出售</a> | "
                + "<a href='manageuserhack.asp'>管理出租</a> | <a href='manageuserhz.asp'>管理合租</a></div>";
        }

        const string SearchForm = "<form name='search' method='get' action='search.asp'>房源搜索 <input type='text' name='key'><input type='submit' value='搜索'></form>";

        static string Script(string js)
        {
            return "<script language='javascript'>" + js + "</script>";
        }

        static string Row(string label, string controls)
        {
            return "<tr><td align='right'>" + label + "</td><td>" + controls + "</td></tr>";
        }

        static string In(string name, int size)
        {
            return "<input type='text' name='" + name + "' size='" + size + "'>";
        }

        static string Sel(string name, params string[] options)
        {
            return "<select name='" + name + "'>" + string.Concat(options.Select(o => "<option value='" + o + "'>" + o + "</option>")) + "</select>";
        }
    }

    public class BxfcwSite : BxfcwSoftware
    {
        public override string[] Hosts { get { return new[] { "www.bxfcw.com" }; } }
        protected override string Name { get { return "邯郸北戏房产网"; } }
        protected override string City { get { return "邯郸"; } }
        protected override string[] Districts { get { return new[] { "丛台区", "邯山区", "复兴区", "峰峰矿区", "邯郸县" }; } }
    }

    public class WlmqfSite : BxfcwSoftware
    {
        public override string[] Hosts { get { return new[] { "www.wlmqf.com" }; } }
        protected override string Name { get { return "乌鲁木齐房产网"; } }
        protected override string City { get { return "乌鲁木齐"; } }
        protected override string[] Districts { get { return new[] { "天山区", "沙依巴克区", "新市区", "水磨沟区", "头屯河区", "米东区" }; } }
    }
}
