/*
 * Extends HtmlTextWriter with helpers that each start on a fresh line and emit one tag. Any
 * attribute whose value is null or empty is skipped. WriteTag writes only an opening tag, so
 * callers pair it with WriteCloseTag, while link and meta tags are written self-closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.IO;

namespace TelnoTia.Db.Web
{
    public class TaldeniaHtmlTextWriter : HtmlTextWriter
    {

        public TaldeniaHtmlTextWriter(TextWriter writer) : base(writer) { }
        public TaldeniaHtmlTextWriter(TextWriter writer, string tabs) : base(writer, tabs) { }

        public void WriteAttributes(params KeyValuePair<string, string>[] attributes)
        {
            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    // Empty values are dropped, so this method cannot write an attribute with an
                    // empty value.
                    if (!String.IsNullOrEmpty(attribute.Value))
                    {
                        WriteAttribute(attribute.Key, attribute.Value);
                    }
                }
            }
        }

        public void WriteTag(string tagName, params KeyValuePair<string, string>[] attributes)
        {
            WriteLine();
            WriteBeginTag(tagName);
            WriteAttributes(attributes);
            Write(TagRightChar);
        }

        /// <summary>
        /// class is appended after the given attributes and id after class. For example, ("div",
        /// "box", "main") writes &lt;div class="box" id="main"&gt;.
        /// </summary>
        public void WriteTag(string tagName, string cssClass, string id, params KeyValuePair<string, string>[] attributes)
        {
            if (!string.IsNullOrEmpty(cssClass))
            {
                // A null array is replaced first, because Concat would throw on null.
                if (attributes == null)
                {
                    attributes = new KeyValuePair<string, string>[0];
                }
                attributes = attributes.Concat(new[] { new KeyValuePair<string, string>("class", cssClass) }).ToArray();
            }
            if (!string.IsNullOrEmpty(id))
            {
                if (attributes == null)
                {
                    attributes = new KeyValuePair<string, string>[0];
                }
                attributes = attributes.Concat(new[] { new KeyValuePair<string, string>("id", id) }).ToArray();
            }
            WriteTag(tagName, attributes);
        }

        public void WriteCloseTag(string tagName)
        {
            WriteLine();
            WriteEndTag(tagName);
        }

        public void WriteCss(string cssPath)
        {
            WriteLine();
            WriteBeginTag("link");
            WriteAttributes(
                new KeyValuePair<string, string>("rel", "stylesheet"),
                new KeyValuePair<string, string>("href", cssPath));
            Write(SelfClosingTagEnd);
        }

        public void WriteScriptLink(string jsPath)
        {
            WriteTag("script", 
                new KeyValuePair<string, string>("type", "text/javascript"),
                new KeyValuePair<string, string>("src", jsPath)
                );
            // Closes the element right after the opening tag with no line break, giving an empty
            // script element that only loads jsPath.
            WriteEndTag("script");
        }
        public void WriteMeta(params KeyValuePair<string, string>[] attributes)
        {
            WriteLine();
            WriteBeginTag("meta");
            WriteAttributes(attributes);
            Write(SelfClosingTagEnd);
        }

    }
}
