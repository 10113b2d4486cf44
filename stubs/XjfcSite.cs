/*
 * Stand-in for www.xjfc.com.cn (utf-8), written from what XjfcPost reads and sends: the login page and
 * its AJAX login answering JSON, the agent's sale and rental forms, the estate search (XML) and the
 * district script, the photo upload frame, the submit, the agent's list pages with checkitem boxes,
 * and the status endpoint that refreshes or deletes a listing.
 */
using System.Linq;
using System.Text;

namespace SiteStubs
{
    public class XjfcSite : Site
    {
        /// <summary>The estates the project search knows: name, code, district.</summary>
        public static readonly string[][] Estates =
        {
            new[] { "阳光小区", "991001", "天山区" },
            new[] { "幸福花园", "991002", "沙依巴克区" },
            new[] { "鸿园小区", "991003", "新市区" },
            new[] { "南湖小区", "991004", "水磨沟区" },
        };
        public static readonly string[] Districts = { "天山区", "沙依巴克区", "新市区", "水磨沟区", "头屯河区", "达坂城区", "米东区", "乌鲁木齐县" };

        public override string[] Hosts { get { return new[] { "www.xjfc.com.cn" }; } }
        public override Encoding Charset { get { return Encoding.UTF8; } }

        public override void Handle(Req req)
        {
            if (req.Is("/sjy/front/login.aspx"))
            {
                req.Send("<html><head><title>新疆房产网-会员登录</title></head><body><form id=\"form1\" method=\"post\" action=\"login.aspx\">"
                    + "用户名：<input type=\"text\" name=\"username\" value=\"\" /><br />密码：<input type=\"password\" name=\"password\" value=\"\" /><br />"
                    + "<input type=\"button\" value=\"登 录\" onclick=\"ajaxLogin()\" /></form></body></html>");
            }
            else if (req.Is("/sjy/front/ajax/ajaxlogin.aspx") && req.Query["action"] == "login")
            {
                if (req.Login(req["username"], req["password"]))
                {
                    req.Send("{\"result\":\"100\",\"errormsg\":\"\"}");
                }
                else
                {
                    string msg = req["username"] == Server.User ? "密码错误，请重新输入！" : "该用户名不存在！";
                    req.Send("{\"result\":\"101\",\"errormsg\":\"" + msg + "\"}");
                }
            }
            else if (req.Is("/sjy/agent/sale/esf_input.aspx") || req.Is("/sjy/agent/rent/rent_input.aspx"))
            {
                string kind = req.Path.ToLowerInvariant().Contains("esf") ? "esf" : "rent";
                if (req.User == null)
                {
                    Alert(req, "您还没有登录或登录已超时，请重新登录！");
                }
                else if (req.IsPost)
                {
                    Submit(req, kind);
                }
                else
                {
                    req.Send(InputPage(kind));
                }
            }
            else if (req.Is("/sjy/front/project/interfaces/getprojlist.aspx"))
            {
                string key = (req.Query["key"] ?? "").Trim();
                var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><NewDataSet>");
                foreach (string[] e in Estates.Where(e => key.Length > 0 && e[0].Contains(key)))
                {
                    xml.Append("<Table><newcode>" + e[1] + "</newcode><projname>" + Req.H(e[0]) + "</projname><district>" + e[2] + "</district></Table>");
                }
                req.SendBytes(Charset.GetBytes(xml.Append("</NewDataSet>").ToString()), "text/xml; charset=utf-8");
            }
            else if (req.Is("/sjy/js/common/create/city.js"))
            {
                // Every key but the last has a quoted value: the shape XjfcPost's replace chain turns into JSON.
                string list = string.Join(",", Districts.Select((d, i) => "{name:'" + d + "',id:" + (i + 1) + "}"));
                req.SendBytes(Charset.GetBytes("var Districts=[" + list + "];\nfunction initDistrict(sel){for(var i=0;i<Districts.length;i++){sel.options.add(new Option(Districts[i].name));}}\n"),
                    "application/x-javascript; charset=utf-8");
            }
            else if (req.Is("/sjy/front/uploadimg/upimage.aspx"))
            {
                Upload(req);
            }
            else if (req.Is("/sjy/agent/sale/esf_list.aspx") || req.Is("/sjy/agent/rent/rent_list.aspx"))
            {
                string kind = req.Path.ToLowerInvariant().Contains("esf") ? "esf" : "rent";
                if (req.User == null)
                {
                    Alert(req, "您还没有登录或登录已超时，请重新登录！");
                    return;
                }
                var html = new StringBuilder("<html><body><form name=\"form1\" method=\"post\"><table><tr><th></th><th>编号</th><th>标题</th><th>刷新时间</th></tr>");
                foreach (Listing l in ListOf(req.User, kind))
                {
                    html.Append("<tr><td><input type=\"checkbox\" name=\"checkitem\" value=\"" + l.Id + "\" /></td><td>" + l.Id + "</td><td>"
                        + Req.H(l["input_y_str_TITLE"]) + "</td><td>" + (l.Refreshed ?? l.Posted).ToString("yyyy-MM-dd HH:mm") + "</td></tr>");
                }
                req.Send(html.Append("</table></form></body></html>").ToString());
            }
            else if (req.Is("/sjy/agent/interfaces/updatehousecheck.aspx"))
            {
                UpdateHouse(req);
            }
        }

        static void Alert(Req req, string msg)
        {
            req.Send("<html><body><script type=\"text/javascript\">alert('" + msg + "');history.back();</script></body></html>");
        }

        void Upload(Req req)
        {
            if (req.User == null)
            {
                Alert(req, "请先登录！");
            }
            else if (!req.IsPost)
            {
                req.Send("<html><body><form name=\"form1\" method=\"post\" action=\"upimage.aspx\" enctype=\"multipart/form-data\">"
                    + "<input type=\"file\" name=\"file\" /><input type=\"submit\" name=\"btnSubmit\" value=\" 上 传 \" /></form></body></html>");
            }
            else
            {
                Upload file = req.File("file");
                if (file == null || file.Data.Length == 0)
                {
                    Alert(req, "请选择要上传的图片！");
                    return;
                }
                string path = SaveFile(file, "/upfiles/house/");
                string thumb = path.Substring(0, path.LastIndexOf('.')) + "_s.jpg";
                req.Send("<html><body><script type=\"text/javascript\">window.parent.loadimage('" + thumb + "');</script></body></html>");
            }
        }

        void Submit(Req req, string kind)
        {
            string price = req["input_y_num_PRICE"];
            double p;
            if (string.IsNullOrEmpty(req["input_y_str_TITLE"]))
            {
                Alert(req, "请填写房源标题！");
            }
            else if (string.IsNullOrEmpty(req["input_y_str_PROJNAME"]) || !Estates.Any(e => e[1] == req["input_n_str_PROJCODE"]))
            {
                Alert(req, "请从下拉列表中选择楼盘名称！");
            }
            else if (!Districts.Contains(req["input_y_str_DISTRICT"]))
            {
                Alert(req, "请选择区县！");
            }
            else if (!double.TryParse(price, out p) || p <= 0)
            {
                Alert(req, kind == "esf" ? "请正确填写售价！" : "请正确填写租金！");
            }
            else
            {
                Store(kind, req.User, req.Form);
                req.Send("<html><body><script type=\"text/javascript\">alert('房源发布成功！');location.href='" + kind + "_list.aspx';</script></body></html>");
            }
        }

        void UpdateHouse(Req req)
        {
            string action = req["action"], type = req["housetype"];
            Listing l = req.User == null ? null : Find(req.User, req["houseid"]);
            if (req.User == null)
            {
                Alert(req, "请先登录！");
            }
            else if (l == null || l.Kind != type)
            {
                Alert(req, "该房源不存在或已被删除！");
            }
            else if (action == "ref")
            {
                Refresh(l);
                req.Send("{\"result\":\"100\",\"msg\":\"刷新成功\"}");
            }
            else if (action == "update" && req["checked"] == "-2")
            {
                Delete(l);
                req.Send("{\"result\":\"100\",\"msg\":\"删除成功\"}");
            }
            else
            {
                Alert(req, "参数错误！");
            }
        }

        static string Row(string label, string cell)
        {
            return "<tr><td class=\"lab\">" + label + "</td><td>" + cell + "</td></tr>\n";
        }

        static string Input(string name, string after = "")
        {
            return "<input type=\"text\" name=\"" + name + "\" value=\"\" />" + after;
        }

        static string Options(string name, string type, params string[] texts)
        {
            if (type == "select")
            {
                return "<select name=\"" + name + "\">" + string.Concat(texts.Select(t => "<option value=\"" + t + "\">" + t + "</option>")) + "</select>";
            }
            return string.Concat(texts.Select(t => "<input type=\"" + type + "\" name=\"" + name + "\" value=\"" + t + "\" />" + t + " "));
        }

        static string InputPage(string kind)
        {
            bool sale = kind == "esf";
            var f = new StringBuilder("<html><head><title>" + (sale ? "发布二手房" : "发布出租房") + "</title>"
                + "<script type=\"text/javascript\" src=\"/sjy/js/common/create/city.js?v=20121101\"></script></head><body>"
                + "<form name=\"form1\" method=\"post\" action=\"" + kind + "_input.aspx?action=save\"><table>\n");
            f.Append(Row("房源类型：", Options("purpose", "select", "多层", "小高层", "高层", "别墅", "写字楼", "商铺（摊位）", "厂房（仓库）", "车库（车位）", "其它商用地产")));
            f.Append(Row("房源标题：", Input("input_y_str_TITLE")));
            f.Append(Row("楼盘名称：", Input("input_y_str_PROJNAME") + "<input type=\"hidden\" name=\"input_n_str_PROJCODE\" value=\"\" />"));
            f.Append(Row("区县：", "<select name=\"district\"><option value=\"选择区域\">选择区域</option></select><input type=\"hidden\" name=\"input_y_str_DISTRICT\" value=\"\" />"));
            f.Append(Row("商圈路段：", Input("input_y_str_ADDRESS")));
            f.Append(Row(sale ? "售价：" : "租金：", Input("input_y_num_PRICE", sale ? " 万元" : " 元/月")));
            if (!sale)
            {
                f.Append(Row("出租方式：", Options("input_n_str_LEASESTYLE", "select", "整租", "合租")));
            }
            f.Append(Row("楼层：", "第" + Input("input_y_int_FLOOR", "层 共") + Input("input_y_int_TOTALFLOOR", "层")));
            f.Append(Row("户型：", Input("input_y_int_ROOM", "室") + Input("input_y_int_HALL", "厅") + Input("input_y_int_TOILET", "卫 结构：")
                + Options("input_n_str_STRUCTURE", "radio", "砖混", "钢混", "框架", "砖木", "其它")));
            f.Append(Row("建筑面积：", Input("input_y_num_BUILDAREA", " 平方米")));
            if (sale)
            {
                f.Append(Row("房源权状：", Options("houseqz", "checkbox", "有房产证", "有土地证", "只有使用权")));
            }
            f.Append(Row("联系人：", Input("input_y_str_LINKMAN")));
            f.Append(Row("联系人电话：", Input("input_y_str_LINKTEL")));
            f.Append(Row("QQ：", Input("input_n_str_QQ")));
            f.Append(Row("邮箱：", Input("input_n_str_EMAIL")));
            f.Append(Row("修建年代：", Input("input_n_int_BUILDYEAR", " 年")));
            if (sale)
            {
                f.Append(Row("使用状况：", Options("input_n_str_USETYPE", "select", "空置", "出租", "自住")));
            }
            f.Append(Row("装修程度：", Options("input_n_str_FITMENT", "select", "毛坯", "简装修", "中等装修", "精装修", "豪华装修")));
            f.Append(Row("朝向：", Options("input_n_str_FORWARD", "radio", "东", "南", "西", "北", "东南", "西南", "东北", "西北", "南北", "东西")));
            f.Append(Row("补充说明：", "<textarea name=\"input_n_str_REMARK\" rows=\"6\" cols=\"60\"></textarea>"));
            f.Append(Row("共享设定：", Options("input_n_str_SHARE", "radio", "允许合作", "中介勿扰")));
            f.Append(Row("配套设施：", Options("BaseService", "checkbox", "地下室", "天然气", "暖气", "私家车库（位）", "公共车位")));
            f.Append("</table><input type=\"hidden\" name=\"input_titleimg\" value=\"\" /><input type=\"hidden\" name=\"input_imghx\" value=\"\" />"
                + "<input type=\"hidden\" name=\"input_imgsr\" value=\"\" /><input type=\"hidden\" name=\"input_imgwj\" value=\"\" />"
                + "<input type=\"hidden\" name=\"CodeForm\" value=\"\" /><input type=\"checkbox\" name=\"ISBEST\" value=\"1\" />推荐房源 "
                + "<iframe src=\"/SJY/Front/uploadimg/upimage.aspx\"></iframe>"
                + "<input type=\"submit\" name=\"button\" value=\" 确认无误，提交 \" /></form></body></html>");
            return f.ToString();
        }
    }
}
