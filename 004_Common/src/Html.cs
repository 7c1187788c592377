using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Common
{
    /// <summary>
    /// A part of an HTML page that writes itself out
    /// </summary>
    public abstract class HtmlElement
    {
        public abstract void Render(StringBuilder html);
    }

    /// <summary>
    /// An element holding only text, which is escaped
    /// </summary>
    public class HtmlText : HtmlElement
    {
        private string m_tag;
        private string m_text;

        public HtmlText(string tag, string text)
        {
            this.m_tag = tag;
            this.m_text = text;
        }

        public override void Render(StringBuilder html)
        {
            html.AppendFormat("<{0}>{1}</{0}>\n", this.m_tag, WebUtility.HtmlEncode(this.m_text));
        }
    }

    /// <summary>
    /// The body of a page: its elements in the order they were added
    /// </summary>
    public class HtmlBody : HtmlElement
    {
        private List<HtmlElement> m_elements = new List<HtmlElement>();

        public void AddH1(string text)
        {
            AddElement(new HtmlText("h1", text));
        }

        public void AddElement(HtmlElement element)
        {
            this.m_elements.Add(element);
        }

        public override void Render(StringBuilder html)
        {
            html.Append("<body>\n");
            this.m_elements.ForEach(x => x.Render(html));
            html.Append("</body>\n");
        }
    }

    /// <summary>
    /// A whole HTML document
    /// </summary>
    public class HtmlPage
    {
        /// <summary>
        /// The built-in stylesheets, by name
        /// </summary>
        private static Dictionary<string, string> s_styles = new Dictionary<string, string>
        {
            { "default", "body { font-family: Segoe UI, Arial, sans-serif; font-size: 10pt; }\n" +
                         "table.simple { border-collapse: collapse; }\n" +
                         "table.simple th, table.simple td { border: 1px solid #999999; padding: 2px 6px; }\n" +
                         "table.simple th { background-color: #dddddd; }\n" }
        };

        private string m_title;
        private string m_style = "";

        public HtmlBody Body
        {
            get;
            private set;
        }

        public HtmlPage(string title)
        {
            this.m_title = title;
            this.Body = new HtmlBody();
        }

        /// <summary>
        /// Puts a built-in stylesheet into the page's head
        /// </summary>
        /// <param name="name">The stylesheet's name: "default"</param>
        public void UseStyle(string name)
        {
            this.m_style = s_styles[name];
        }

        public void Render(StringBuilder html)
        {
            html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n");
            new HtmlText("title", this.m_title).Render(html);
            html.AppendFormat("<style>\n{0}</style>\n</head>\n", this.m_style);
            this.Body.Render(html);
            html.Append("</html>\n");
        }
    }

    public class HtmlTable : HtmlElement
    {
        private string m_css_class;
        private string m_id;
        private List<HtmlTableRow> m_rows = new List<HtmlTableRow>();

        public HtmlTable(string css_class, string id)
        {
            this.m_css_class = css_class;
            this.m_id = id;
        }

        public HtmlTableRow AddRow()
        {
            var row = new HtmlTableRow();
            this.m_rows.Add(row);
            return row;
        }

        public override void Render(StringBuilder html)
        {
            html.AppendFormat("<table class=\"{0}\" id=\"{1}\">\n", this.m_css_class, this.m_id);
            this.m_rows.ForEach(x => x.Render(html));
            html.Append("</table>\n");
        }
    }

    public class HtmlTableRow : HtmlElement
    {
        private StringBuilder m_cells = new StringBuilder();

        /// <summary>
        /// Adds a header cell; its text is escaped
        /// </summary>
        public void AddHeader(string text)
        {
            new HtmlText("th", text).Render(this.m_cells);
        }

        /// <summary>
        /// Adds a cell whose content goes in as given, so "&amp;nbsp;" stays a space
        /// </summary>
        public void AddCell(string html)
        {
            this.m_cells.AppendFormat("<td>{0}</td>", html);
        }

        public override void Render(StringBuilder html)
        {
            html.AppendFormat("<tr>{0}</tr>\n", this.m_cells);
        }
    }
}
