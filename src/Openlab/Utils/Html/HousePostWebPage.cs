/*
 * A parsed form as the publishers fill it: its fields are the form's named inputs (buttons
 * included), selects and textareas in document order. A post sends checkboxes and radios only
 * when they are checked. Options and radios are picked by text or value, with a fallback index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HouseClient;

namespace Openlab.Utils.Html
{
    public class TextField
    {
        public TextField(string name, string value)
        {
            FieldName = name;
            FieldValue = value;
            Checked = true;
        }

        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        /// <summary>The control the field came from; null for a field added in code.</summary>
        public HtmlElement Ele { get; set; }
        /// <summary>For a checkbox or radio, whether it is sent.</summary>
        public bool Checked { get; set; }

        internal bool IsCheckable
        {
            get
            {
                string type = Ele == null ? string.Empty : Ele.GetAttributeString("type", string.Empty).ToLowerInvariant();
                return type == "checkbox" || type == "radio";
            }
        }
    }

    public class FileTextField : TextField
    {
        public FileTextField(HtmlElement ele, HouseImage image, string fieldName, string contentType)
            : base(fieldName, image.LocalImage)
        {
            Ele = ele;
            Image = image;
            ContentType = contentType;
        }

        public HouseImage Image { get; private set; }
        public string ContentType { get; private set; }
    }

    public class HousePostWebPage
    {
        readonly List<TextField> fields = new List<TextField>();

        public HousePostWebPage()
        {
        }

        public HousePostWebPage(HtmlElement form)
        {
            Form = form;
            foreach (HtmlElement ele in form.Node.Descendants().Select(n => new HtmlElement(n)))
            {
                string name = ele.GetAttributeString("name", string.Empty);
                if (name.Length == 0 || (ele.TagName != "input" && ele.TagName != "select" && ele.TagName != "textarea"))
                {
                    continue;
                }
                var field = new TextField(name, FieldValueOf(ele)) { Ele = ele };
                if (field.IsCheckable)
                {
                    field.Checked = ele.GetAttributeString("checked", null) != null;
                }
                fields.Add(field);
            }
        }

        public HtmlElement Form { get; private set; }

        public List<TextField> Fields
        {
            get { return fields; }
        }

        /// <summary>The fields a post sends.</summary>
        public IEnumerable<TextField> PostFields
        {
            get { return fields.Where(f => !f.IsCheckable || f.Checked); }
        }

        /// <summary>The page's first form; without one, the whole page.</summary>
        public static HousePostWebPage Create(string html)
        {
            HtmlDocument doc = HtmlDocument.Create(html);
            HtmlElement form = doc.GetElementsByTagName("form").FirstOrDefault();
            return new HousePostWebPage(form ?? doc.Root);
        }

        /// <summary>The html of the page's form at index (0-based), or an empty string.</summary>
        public static string GetFormHtmlByIndex(string html, int index)
        {
            List<HtmlElement> forms = HtmlDocument.Create(html).GetElementsByTagName("form");
            return index >= 0 && index < forms.Count ? forms[index].OuterHtml : string.Empty;
        }

        public TextField GetFieldByName(string name)
        {
            return fields.FirstOrDefault(f => f.FieldName == name);
        }

        public TextField GetFieldByHtmlElement(HtmlElement ele)
        {
            return fields.FirstOrDefault(f => ele.Equals(f.Ele));
        }

        public void SetFieldValue(HtmlElement ele, string value)
        {
            TextField field = GetFieldByHtmlElement(ele);
            if (field != null)
            {
                field.FieldValue = value;
            }
        }

        /// <summary>Sets the first field of that name (checking it) or appends one.</summary>
        public void SetValue(string name, string value)
        {
            TextField field = GetFieldByName(name);
            if (field == null)
            {
                AddField(new TextField(name, value));
                return;
            }
            if (field.IsCheckable)
            {
                fields.Where(f => f.FieldName == name).ToList().ForEach(f => f.Checked = false);
            }
            field.FieldValue = value;
            field.Checked = true;
        }

        public void AddField(TextField field)
        {
            fields.Add(field);
        }

        public void Remove(string name)
        {
            fields.RemoveAll(f => f.FieldName == name);
        }

        public void SetSelectByText(HtmlElement ele, string text)
        {
            SetSelectByText(ele, text, -1);
        }

        /// <summary>Picks the option whose text matches text; with none, the option at index (if any).</summary>
        public void SetSelectByText(HtmlElement ele, string text, int index)
        {
            List<HtmlElement> options = ele.GetElementsByTagName("option");
            HtmlElement option = Match(options, o => o.Text, text, index);
            if (option != null)
            {
                SetFieldValue(ele, OptionValue(option));
            }
        }

        public void SetSelectByValue(HtmlElement ele, string value, int index)
        {
            List<HtmlElement> options = ele.GetElementsByTagName("option");
            HtmlElement option = options.FirstOrDefault(o => OptionValue(o) == value);
            if (option == null && index >= 0 && index < options.Count)
            {
                option = options[index];
            }
            if (option != null)
            {
                SetFieldValue(ele, OptionValue(option));
            }
        }

        public void SelectRadioByNextText(HtmlElement ele, string text)
        {
            SelectRadioByNextText(ele, text, -1);
        }

        /// <summary>Checks the radio of ele's group whose following text matches text; with none, the one at index.</summary>
        public void SelectRadioByNextText(HtmlElement ele, string text, int index)
        {
            List<TextField> group = Group(ele);
            TextField radio = Match(group, f => f.Ele.NextText, text, index);
            if (radio != null)
            {
                group.ForEach(f => f.Checked = f == radio);
            }
        }

        public void SelectedRadioByValue(HtmlElement ele, string value)
        {
            List<TextField> group = Group(ele);
            TextField radio = group.FirstOrDefault(f => f.FieldValue == value);
            if (radio != null)
            {
                group.ForEach(f => f.Checked = f == radio);
            }
        }

        /// <summary>Ticks ele and the checkboxes after it in its parent whose value is in the comma-separated list.</summary>
        public void SelectedCheckboxByValues(HtmlElement ele, string values)
        {
            TickBoxes(Boxes(ele, ele.Parent), f => f.FieldValue, values, false);
        }

        /// <summary>As SelectedCheckboxByValues, by each box's parent text; the boxes sit in ele's grandparent.</summary>
        public void SelectedCheckboxByParentText(HtmlElement ele, string texts)
        {
            HtmlElement parent = ele.Parent;
            TickBoxes(Boxes(ele, parent.Parent ?? parent), f => f.Ele.Parent.Text.Trim(), texts, false);
        }

        public void SelectedCheckboxByNextText(HtmlElement ele, string texts)
        {
            SelectedCheckboxByNextText(ele, texts, false);
        }

        /// <summary>Ticks the boxes whose following text is in the list; uncheckOthers unticks the rest.</summary>
        public void SelectedCheckboxByNextText(HtmlElement ele, string texts, bool uncheckOthers)
        {
            TickBoxes(Boxes(ele, ele.Parent), f => f.Ele.NextText, texts, uncheckOthers);
        }

        static string FieldValueOf(HtmlElement ele)
        {
            if (ele.TagName == "textarea")
            {
                return ele.Text;
            }
            if (ele.TagName == "select")
            {
                List<HtmlElement> options = ele.GetElementsByTagName("option");
                HtmlElement selected = options.FirstOrDefault(o => o.GetAttributeString("selected", null) != null) ?? options.FirstOrDefault();
                return selected == null ? string.Empty : OptionValue(selected);
            }
            string type = ele.GetAttributeString("type", string.Empty).ToLowerInvariant();
            return ele.GetAttributeString("value", type == "checkbox" || type == "radio" ? "on" : string.Empty);
        }

        static string OptionValue(HtmlElement option)
        {
            return option.GetAttributeString("value", option.Text.Trim());
        }

        /// <summary>The item whose text equals text, else the first whose text contains it or lies in it, else the one at index.</summary>
        static T Match<T>(List<T> items, Func<T, string> textOf, string text, int index) where T : class
        {
            T found = null;
            if (!string.IsNullOrEmpty(text))
            {
                text = text.Trim();
                found = items.FirstOrDefault(i => textOf(i).Trim() == text)
                    ?? items.FirstOrDefault(i =>
                    {
                        string t = textOf(i).Trim();
                        return t.Length > 0 && (t.Contains(text) || text.Contains(t));
                    });
            }
            if (found == null && index >= 0 && index < items.Count)
            {
                found = items[index];
            }
            return found;
        }

        List<TextField> Group(HtmlElement ele)
        {
            string name = ele.GetAttributeString("name", string.Empty);
            return fields.Where(f => f.Ele != null && f.FieldName == name && f.IsCheckable).ToList();
        }

        List<TextField> Boxes(HtmlElement ele, HtmlElement scope)
        {
            List<HtmlElement> inputs = scope.GetElementsByTagName("input");
            return inputs.Skip(Math.Max(0, inputs.IndexOf(ele)))
                .Select(GetFieldByHtmlElement)
                .Where(f => f != null && f.Ele.GetAttributeString("type", string.Empty).ToLowerInvariant() == "checkbox")
                .ToList();
        }

        static void TickBoxes(List<TextField> boxes, Func<TextField, string> textOf, string list, bool uncheckOthers)
        {
            var wanted = new HashSet<string>((list ?? string.Empty).Split(',', '，').Select(s => s.Trim()).Where(s => s.Length > 0));
            foreach (TextField box in boxes)
            {
                if (wanted.Contains(textOf(box).Trim()))
                {
                    box.Checked = true;
                }
                else if (uncheckOthers)
                {
                    box.Checked = false;
                }
            }
        }
    }
}
