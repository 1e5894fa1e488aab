/*
 * Renders a page definition to HTML text for one user. The constructor loads which page elements
 * the user may see and any per-user sort order, and builds a nested builder for the master page,
 * so a chain of master pages becomes a chain of builders. Render draws the element tree through
 * the Writer property, which exists only while InnerRender runs. With a master page, the master's
 * output is rendered first and this page's output replaces the matching taldenia:Content block in
 * it; the title tag is set last. Non-master pages append a script that passes the user, a reduced
 * page object and the template contents to the client-side Taldenia code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Web;
using TelnoTia.Db.Data;
using System.Text.RegularExpressions;
using System.Web.UI.HtmlControls;
using static TelnoTia.Db.Meta.Model;

namespace TelnoTia.Db.Web
{
    public class PageBuilder
    {
        private Page page;
        protected PageBuilder MasterPageBuilder;
        protected User user;
        protected DbSession session;

        protected TaldeniaHtmlTextWriter Writer
        { get; private set; }
        /// <summary>
        /// Ids of the page elements the user may see, each mapped to the user's id; only the keys
        /// are read in this class.
        /// </summary>
        protected readonly Dictionary<Guid, long> UserElementRights = new Dictionary<Guid, long>();
        /// <summary>
        /// Per-user sort overrides by element id. An entry here also makes a hidden element render.
        /// </summary>
        protected readonly Dictionary<Guid, UserElementCouple> UserElementCouples = new Dictionary<Guid, UserElementCouple>();

        public PageBuilder(Page page, DbSession session, User user)
        {
            this.page = page;
            this.user = user;
            this.session = session;

            if (page.MasterPage != null)
                MasterPageBuilder = new PageBuilder(page.MasterPage, session, user);

            InitUserElements();
        }

        /// <summary>
        /// Dictionary.Add throws if a query returns the same PageElementId twice.
        /// </summary>
        protected void InitUserElements()
        {
            using (var reader = session.DAO.GetUserPageElement(user.Id))
            {

                foreach (DataRow row in reader.Rows)
                {
                    UserElementCouples.Add(DbUtility.DbToGuid(row["PageElementId"]), new UserElementCouple() { Sort = DbUtility.DbToInt(row["Sort"]) });
                }
            }

            using (var reader = session.DAO.GetAllowedPageElement(user.Id))
            {

                foreach (DataRow row in reader.Rows)
                {
                    UserElementRights.Add(DbUtility.DbToGuid(row["PageElementId"]), user.Id);
                }
            }

        }

        public string Render()
        {
            if (MasterPageBuilder != null)
            {
                var result = string.Empty;
                string mpContent = MasterPageBuilder.Render();
                string mpPartial = InnerRender();

                // Matches the master's Content tag for this page's placeholder, from the opening
                // tag to its closing tag. Singleline lets the match span lines, and the lazy
                // quantifiers stop it at the first closing tag.
                string pattern = "<taldenia:Content[^>]*ContentPlaceHolderId=[\"']" + page.PlaceholderName + "[\"'](.)*?>(.)*?<\\/taldenia:Content>";

                // A MatchEvaluator is used so that '$' sequences in the page content are inserted
                // literally instead of being read as substitution patterns.
                result = Regex.Replace(mpContent, pattern, m => mpPartial, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Each level rewrites the title, so the outermost page's title is the one left in
                // the output.
                return ReSetTitle(result);
            }
            else
            {
                return ReSetTitle(InnerRender());
            }
        }

        /// <summary>
        /// Top-level elements are ordered by the user's Sort where one exists and by Position
        /// otherwise, and the template script is appended after them. Writer is cleared in finally,
        /// so the Render* helpers can only be used while this method runs.
        /// </summary>
        private string InnerRender()
        {
            using (StringWriter writer = new StringWriter())
            {
                try
                {
                    using (this.Writer = new TaldeniaHtmlTextWriter(writer, "   "))
                    {
                        foreach (var pageElement in page.Elements.Where(i => i.Parent == null).OrderBy(i => !UserElementCouples.ContainsKey(i.Id) ? i.Position : UserElementCouples[i.Id].Sort))
                        {
                            RenderElement(pageElement);
                        }
                        RenderTemplates();
                        writer.Flush();
                        this.Writer.Flush();
                    }//using
                }//try
                finally
                {
                    this.Writer = null;
                }

                return writer.ToString();
            }
        }

        /// <summary>
        /// Replaces every title element with this page's title in the current thread's culture; the
        /// evaluator keeps any '$' in the title literal.
        /// </summary>
        private string ReSetTitle(string text)
        {
            string pattern = "<title>(.)*?<\\/title>";

            return Regex.Replace(text, pattern, m => "<title>" + MultiLanguageUtils.TryThreadCultureString(page.Title) + "</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private void RenderElement(PageElement pageElement)
        {
            // Rights are checked first: an element not granted to the user is skipped together
            // with its children, unless the user is a boss or a functional administrator.
            if (!UserElementRights.ContainsKey(pageElement.Id) && !this.user.IsBoss && !this.user.IsFunctionalAdministrator)
                return;

            // A hidden element still renders when the user has a sort entry for it.
            if (!pageElement.IsVisible && !this.UserElementCouples.ContainsKey(pageElement.Id))
                return;

            // Types other than these three produce no output.
            switch (pageElement.Type)
            {
                case FormElementType.Tag: RenderTagElement(pageElement); break;
                case FormElementType.Inline: if (!pageElement.IsTemplate) RenderStaticInlineElement(pageElement); else RenderTemplateInlineElement(pageElement); break;
                case FormElementType.TypicalTag: RenderTypicalElement(pageElement); break;
            }
        }

        ////Поиск и вывод страницы соответствующей шаблонному элементу
        private void RenderTypicalElement(PageElement pageElement)
        {
            if (pageElement == null || pageElement.Type != FormElementType.TypicalTag)
                return;

            if (pageElement.TypicalElement == null)
                return;

            // Goes through RenderElement, so the referenced element's own rights and visibility
            // checks apply.
            RenderElement(pageElement.TypicalElement);
        }

        private void RenderTagElement(PageElement pageElement)
        {
            if (pageElement == null || pageElement.Type != FormElementType.Tag)
                return;

            Writer.WriteLine();
            Writer.WriteBeginTag(pageElement.Tag);
            Writer.Write('>');
            Writer.Indent++;
            // Children keep their Position order; user sort overrides apply only at the top level.
            foreach (var item in pageElement.Elements.OrderBy(i => i.Position))
            {
                RenderElement(item);
            }
            Writer.Indent--;
            Writer.WriteLine();
            Writer.WriteEndTag(pageElement.Tag);

            return;
        }

        private void RenderStaticInlineElement(PageElement pageElement)
        {
            // Each line of the content starts on a new writer line.
            foreach (string item in pageElement.CultureContent.Split('\n'))	//NL
            {
                Writer.WriteLine(); //NL
                Writer.Write(item);//NL
            }
        }

        private void RenderTemplateInlineElement(PageElement pageElement)
        {
            // Writes an empty div named after the element; RenderTemplates sends its content in
            // the script under the same name.
            Writer.WriteTag("div", new KeyValuePair<string, string>("id", pageElement.Name));	//NL
            Writer.WriteLine();	//NL
            Writer.WriteEndTag("div");	//NL
        }

        private void RenderTemplates()
        {
            // Only the outermost page emits the script, and it adds the templates of its direct
            // master to its own.
            if (page.IsMaster)
                return;

            List<PageElement> elements = page.GetElementList().Where(i => i.IsTemplate).ToList();

            if (page.MasterPage != null)
                elements.AddRange(page.MasterPage.GetElementList().Where(i => i.IsTemplate));

            Writer.WriteTag("script");
            Writer.Indent++;
            Writer.WriteLine("Taldenia.Workspace.initUser(" + JsonHelper.Serialize(user) + ");");
            // The explicit cast sends only the page's name, title and id to the client.
            Writer.WriteLine("var page = Taldenia.Page(" + JsonHelper.Serialize((JSShadowPage)page) + ");");
            foreach (PageElement item in elements.OrderBy(i => i.Position))
            {
                // Names and contents are JavaScript-string-encoded so that quotes and line breaks
                // cannot end the string literal.
                Writer.WriteLine("page.templates['" + HttpUtility.JavaScriptStringEncode(item.Name) + "'] = {content:'" + HttpUtility.JavaScriptStringEncode(item.CultureContent) + "'};");
            }
            Writer.WriteLine("page.Load();");
            Writer.Indent--;
            Writer.WriteLine();	//NL
            Writer.WriteEndTag("script");
        }

    }

    public class JSShadowPage
    {
        public string Name;
        public string Title;
        public Guid PageId;

        /// <summary>
        /// Copies the page's name, title and id into a new object.
        /// </summary>
        public static explicit operator JSShadowPage(Page obj)
        {
            return new JSShadowPage()
            {
                Name = obj.Name,
                Title = obj.Title,
                PageId = obj.Id
            };
        }
    }

    /// <summary>
    /// PageBuilder fills in only Sort; the element id is used as the dictionary key.
    /// </summary>
    public class UserElementCouple
    {
        public Guid PageElementGuid;
        public int Sort;
    }
}
