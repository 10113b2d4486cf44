/*
 * A parsed page and its elements, handed on to HtmlAgilityPack. Its defaults are changed once:
 * <option> keeps its text and <form> holds its controls as descendants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Hap = HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    /// <summary>
    /// Static constructors run once per process, before Create is first called, and ElementsFlags
    /// is shared by all of HtmlAgilityPack, so these removals also change how any other
    /// Hap.HtmlDocument parsed afterwards in the process treats option and form.
    /// </summary>
    public class HtmlDocument
    {
        static HtmlDocument()
        {
            Hap.HtmlNode.ElementsFlags.Remove("option");
            Hap.HtmlNode.ElementsFlags.Remove("form");
        }

        readonly Hap.HtmlDocument doc;

        HtmlDocument(Hap.HtmlDocument doc)
        {
            this.doc = doc;
        }

        public static HtmlDocument Create(string html)
        {
            var doc = new Hap.HtmlDocument();
            // A null page is parsed as an empty document, so every lookup on it finds nothing
            // instead of throwing.
            doc.LoadHtml(html ?? string.Empty);
            return new HtmlDocument(doc);
        }

        public HtmlElement Root
        {
            // Each read wraps the node anew, so two wrappers of one node are equal only through
            // Equals, never through ==.
            get { return new HtmlElement(doc.DocumentNode); }
        }

        public List<HtmlElement> GetElementsByTagName(string name)
        {
            return Root.GetElementsByTagName(name);
        }

        public HtmlElement GetElementById(string id)
        {
            Hap.HtmlNode node = doc.GetElementbyId(id);
            return node == null ? null : new HtmlElement(node);
        }
    }

    public class HtmlElement
    {
        internal HtmlElement(Hap.HtmlNode node)
        {
            Node = node;
        }

        internal Hap.HtmlNode Node { get; private set; }

        public string TagName
        {
            get { return Node.Name; }
        }

        /// <summary>The text of the element and all it holds.</summary>
        public string Text
        {
            get { return Hap.HtmlEntity.DeEntitize(Node.InnerText); }
        }

        /// <summary>The element's own text, without that of the elements inside it.</summary>
        public string NodeText
        {
            get
            {
                var sb = new StringBuilder();
                // Only direct text children count; comments and nested elements are skipped. For
                // <td>Price <b>5</b> yuan</td> the pieces "Price " and " yuan" give "Price  yuan",
                // with both inner spaces kept.
                foreach (Hap.HtmlNode child in Node.ChildNodes.Where(c => c.NodeType == Hap.HtmlNodeType.Text))
                {
                    sb.Append(child.InnerText);
                }
                return Hap.HtmlEntity.DeEntitize(sb.ToString()).Trim();
            }
        }

        public string CssClass
        {
            get { return GetAttributeString("class", string.Empty); }
        }

        public string OuterHtml
        {
            get { return Node.OuterHtml; }
        }

        public HtmlElement Parent
        {
            get { return Node.ParentNode == null ? null : new HtmlElement(Node.ParentNode); }
        }

        public string GetAttributeString(string name, string defaultValue)
        {
            Hap.HtmlAttribute attribute = Node.Attributes[name.ToLowerInvariant()];
            // An attribute that is present but empty gives an empty string; defaultValue comes
            // back only when the attribute is absent.
            return attribute == null ? defaultValue : Hap.HtmlEntity.DeEntitize(attribute.Value);
        }

        public List<HtmlElement> GetElementsByTagName(string name)
        {
            // Matches lie at any depth below this element, in document order, and never include
            // the element itself.
            return Node.Descendants(name.ToLowerInvariant()).Select(n => new HtmlElement(n)).ToList();
        }

        /// <summary>The text between this element and the next element that is not inline text markup.</summary>
        internal string NextText
        {
            get
            {
                var sb = new StringBuilder();
                // Only later siblings are read, and only the four named controls end the walk; the
                // text of any other element, such as a b or span, is taken whole. From an input
                // followed by " 平方米 <b>x</b><br>" the result is "平方米 x".
                for (Hap.HtmlNode n = Node.NextSibling; n != null; n = n.NextSibling)
                {
                    if (n.NodeType == Hap.HtmlNodeType.Element && (n.Name == "input" || n.Name == "select" || n.Name == "br" || n.Name == "textarea"))
                    {
                        break;
                    }
                    sb.Append(n.InnerText);
                }
                return Hap.HtmlEntity.DeEntitize(sb.ToString()).Trim();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as HtmlElement;
            // Compares the wrapped HtmlAgilityPack node by reference, which lets elements from
            // separate lookups be matched; GetHashCode follows the same node.
            return other != null && other.Node == Node;
        }

        public override int GetHashCode()
        {
            return Node.GetHashCode();
        }
    }

    public static class SuperUploadImage
    {
        /// <summary>The text of the page's last script, or an empty string.</summary>
        public static string GetLastJs(HtmlDocument document)
        {
            // The last script in document order is taken, and its text is returned raw, with
            // entities left undecoded, unlike Text.
            HtmlElement script = document.GetElementsByTagName("script").LastOrDefault();
            return script == null ? string.Empty : script.Node.InnerText;
        }
    }
}
