/*
 * The HTML and form rules the publishers rest on.
 */
using System.Collections;
using System.Linq;
using HouseClient;
using Openlab.Utils.Html;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Pins down how HousePostWebPage reads a form and builds its posted fields, and how options,
    /// radios and checkboxes are picked by text or value. It also covers the helpers for element
    /// text, substrings, JSON, house data and URLs. Every form test parses the second form of Html
    /// and renders the post as name=value pairs joined by &amp; in field order. Each assertion
    /// therefore shows both the values and their order.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// The first form is there so that index 1 picks the second form; there is no third form.
        /// </summary>
        const string Html = @"<html><body><form action='/a'><input name='x'></form>
<form action='/save' method='post'>
<input type='text' name='title' value='t'>
<select name='area'><option value='1'>天山区</option><option value='2' selected>沙依巴克区</option><option value='3'>新市区</option></select>
<select name='floor'><option value='a'>一层</option><option value='b'>二层</option></select>
<input type='radio' name='fit' value='1' checked>毛坯 <input type='radio' name='fit' value='2'>精装修 <input type='radio' name='fit' value='3'>豪华装修
<div><input type='checkbox' name='have' value='暖气'>暖气 <input type='checkbox' name='have' value='宽带' checked>宽带 <input type='checkbox' name='have' value='空调'>空调</div>
<div><span><input type='checkbox' name='s' value='1'>车位</span><span><input type='checkbox' name='s' value='2'>电梯</span></div>
<textarea name='memo'>说明</textarea><input type='submit' name='go' value='提交'>
</form></body></html>";

        static HousePostWebPage Page()
        {
            // GetFormHtmlByIndex counts from zero, so 1 takes the save form.
            return HousePostWebPage.Create(HousePostWebPage.GetFormHtmlByIndex(Html, 1));
        }

        static HtmlElement Ele(HousePostWebPage page, string name, int n = 0)
        {
            return page.Fields.Where(f => f.FieldName == name).ElementAt(n).Ele;
        }

        static string Posted(HousePostWebPage page)
        {
            return string.Join("&", page.PostFields.Select(f => f.FieldName + "=" + f.FieldValue));
        }

        [Fact]
        public void ParsedFormPostsDefaultsAndCheckedControlsOnly()
        {
            var page = Page();
            Assert.Equal("/save", page.Form.GetAttributeString("action", ""));
            // By default the post carries: a text's value; the selected option, or the first
            // option when none is marked (floor=a); the checked radio; only ticked boxes; the
            // textarea's text; and the submit button. The first form's x is absent, and asking for
            // a third form gives an empty string.
            Assert.Equal("title=t&area=2&floor=a&fit=1&have=宽带&memo=说明&go=提交", Posted(page));
            Assert.Equal("", HousePostWebPage.GetFormHtmlByIndex(Html, 2));
        }

        [Fact]
        public void FieldsAreAddedRemovedAndSetByName()
        {
            var page = Page();
            page.Remove("go");
            page.AddField(new TextField("tag", "a"));
            page.AddField(new TextField("tag", "b"));
            page.SetValue("title", "新");
            page.SetValue("extra", "e");
            page.SetValue("have", "暖气");
            // Remove drops go, and AddField appends, keeping both tag values. SetValue replaces an
            // existing value in place (title stays first) and appends an unknown name after the
            // added fields. On the checkbox group, SetValue leaves a single have value.
            Assert.Equal("title=新&area=2&floor=a&fit=1&have=暖气&memo=说明&tag=a&tag=b&extra=e", Posted(page));
        }

        [Fact]
        public void OptionIsPickedByEqualThenContainedTextThenIndex()
        {
            var page = Page();
            HtmlElement area = Ele(page, "area");
            page.SetSelectByText(area, "天山区");
            Assert.Equal("1", page.GetFieldByName("area").FieldValue);
            // 乌鲁木齐新市区 has no equal option but contains 新市区, and 沙依巴克 is contained in 沙依巴克区. So a
            // containing match in either direction picks the option.
            page.SetSelectByText(area, "乌鲁木齐新市区");
            Assert.Equal("3", page.GetFieldByName("area").FieldValue);
            page.SetSelectByText(area, "沙依巴克");
            Assert.Equal("2", page.GetFieldByName("area").FieldValue);
            // With no match and no index, the earlier choice stays. Given index 0, the first
            // option is taken.
            page.SetSelectByText(area, "米东区");
            Assert.Equal("2", page.GetFieldByName("area").FieldValue);
            page.SetSelectByText(area, "米东区", 0);
            Assert.Equal("1", page.GetFieldByName("area").FieldValue);
            // An unknown value with index 1 falls back to the second option.
            page.SetSelectByValue(Ele(page, "floor"), "zz", 1);
            Assert.Equal("b", page.GetFieldByName("floor").FieldValue);
        }

        [Fact]
        public void RadioIsPickedByTheTextAfterIt()
        {
            var page = Page();
            page.SelectRadioByNextText(Ele(page, "fit"), "精装修");
            // The radio whose following text matches is chosen. The trailing & makes the check
            // cover the whole value.
            Assert.Contains("fit=2&", Posted(page));
            page.SelectRadioByNextText(Ele(page, "fit"), "豪华");
            // 豪华 matches only part of 豪华装修 and still picks it.
            Assert.Contains("fit=3&", Posted(page));
            page.SelectRadioByNextText(Ele(page, "fit"), "简装");
            // 简装 matches no text, so fit stays 3 unless a fallback index is given.
            Assert.Contains("fit=3&", Posted(page));
            page.SelectRadioByNextText(Ele(page, "fit"), "简装", 0);
            Assert.Contains("fit=1&", Posted(page));
            page.SelectedRadioByValue(Ele(page, "fit"), "2");
            Assert.Contains("fit=2&", Posted(page));
        }

        [Fact]
        public void CheckboxGroupsAreTickedFromAList()
        {
            var page = Page();
            // Ticking by values adds 暖气 and 空调 and keeps the box that was already ticked.
            page.SelectedCheckboxByValues(Ele(page, "have"), "暖气,空调");
            Assert.Contains("have=暖气&have=宽带&have=空调&", Posted(page));

            page = Page();
            // Started from the second box with the flag set, the earlier tick on 宽带 is cleared and
            // 空调 is ticked. This test does not check 暖气.
            page.SelectedCheckboxByNextText(Ele(page, "have", 1), "暖气,空调", true);
            Assert.Contains("have=空调&", Posted(page));
            Assert.DoesNotContain("宽带", Posted(page));

            page = Page();
            // The matching text sits in the box's parent span, so only s=2 is sent.
            page.SelectedCheckboxByParentText(Ele(page, "s"), "电梯");
            Assert.Contains("s=2&", Posted(page));
            Assert.DoesNotContain("s=1", Posted(page));
        }

        [Fact]
        public void ElementTextAndAttributes()
        {
            HtmlDocument doc = HtmlDocument.Create("<div id='e' class='tip_warning'>账号 <b>错误</b> &amp; 重试</div><script>a()</script><script>alert('x')</script>");
            HtmlElement e = doc.GetElementById("e");
            // Text joins the text of the element and its children and decodes entities. NodeText
            // keeps only the element's own text nodes, leaving two spaces where the b element was.
            Assert.Equal("账号 错误 & 重试", e.Text);
            Assert.Equal("账号  & 重试", e.NodeText);
            Assert.Equal("tip_warning", e.CssClass);
            Assert.Equal("-", e.GetAttributeString("title", "-"));
            // GetLastJs returns the body of the document's last script.
            Assert.Equal("alert('x')", SuperUploadImage.GetLastJs(doc));
        }

        [Fact]
        public void TrySubStringSetsResultOnlyOnAHit()
        {
            string r = "old";
            // A hit returns true and sets r to the text between the two markers.
            Assert.True(CrawlHelper.TrySubString("a location='/m.asp' b", "location='", "'", ref r));
            Assert.Equal("/m.asp", r);
            // A missing end marker or a null input returns false and leaves r as the last hit left
            // it.
            Assert.False(CrawlHelper.TrySubString("location='/m.asp", "location='", "\"", ref r));
            Assert.False(CrawlHelper.TrySubString(null, "a", "b", ref r));
            Assert.Equal("/m.asp", r);
            // SubString keeps the first two characters, and ConvertIntToUpper writes 23 in Chinese
            // numerals.
            Assert.Equal("阳光", CrawlHelper.SubString("阳光小区", 2));
            Assert.Equal("二十三", CrawlHelper.ConvertIntToUpper(23));
        }

        [Fact]
        public void JsonDecodeGivesHashtablesAndArrayLists()
        {
            // Objects decode to Hashtable and arrays to ArrayList. The number 7 is compared
            // through ToString because the test does not pin its numeric type.
            var ht = (Hashtable)JSON.JsonDecode("{\"result\":\"100\",\"data\":[{\"name\":\"阳光小区\",\"id\":7}],\"sub\":{\"3\":\"友好\"}}");
            Assert.Equal("100", ht["result"]);
            Assert.Equal("阳光小区", ((Hashtable)((ArrayList)ht["data"])[0])["name"]);
            Assert.Equal("7", ((Hashtable)((ArrayList)ht["data"])[0])["id"].ToString());
            Assert.Equal("友好", ((Hashtable)ht["sub"])["3"]);
            // Text that is not JSON gives null.
            Assert.Null(JSON.JsonDecode("<html>"));
        }

        [Fact]
        public void ModelAndUrlHelpers()
        {
            var house = new HouseData { Content = "<p>采光好，<b>近地铁</b>&amp;学校</p>", SubType = HouseDataSubType.Factory };
            house.RentData.RentType = RentType.Hezu;
            house.RentData.Payment = new HousePayment { DepositNum = 1, PayNum = 3 };
            // ContentText strips tags and decodes entities.
            Assert.Equal("采光好，近地铁&学校", house.ContentText);
            Assert.Equal("合租", house.RentData.RentTypeString);
            Assert.Equal("押一付三", house.RentData.Payment.ToUpperString());
            // Factory counts as another kind of house; OfficeBuilding does not.
            Assert.True(house.IsOtherHouse);
            house.SubType = HouseDataSubType.OfficeBuilding;
            Assert.False(house.IsOtherHouse);
            // Gives the text after the final '/' up to the '.'.
            Assert.Equal("123", HouseIdHelper.Substring("http://www.wlmq.com/preview/123.html", '/', '.'));
            Assert.Equal("88", HouseHelper.Instance.GetUrlParamByName("zf.asp?act=del&id=88", "id"));
            // A relative path resolves against the base page's folder, and a path starting with
            // '/' against the host. An absolute URL is kept, and an empty one returns the base.
            Assert.Equal("http://a.com/m/x.asp", HousePostBase.GetContextUrl("http://a.com/m/login.asp", "x.asp"));
            Assert.Equal("http://a.com/x.asp?id=1", HousePostBase.GetContextUrl("http://a.com/m/login.asp", "/x.asp?id=1"));
            Assert.Equal("http://b.com/y", HousePostBase.GetContextUrl("http://a.com/m/", "http://b.com/y"));
            Assert.Equal("http://a.com/m/", HousePostBase.GetContextUrl("http://a.com/m/", ""));
        }
    }
}
