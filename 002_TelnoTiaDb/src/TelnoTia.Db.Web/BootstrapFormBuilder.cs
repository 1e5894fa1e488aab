/*
 * Renders a form definition as Bootstrap-styled HTML, then writes an inline script that rebuilds
 * the form's data model in the browser. Each Render* override writes the markup for one kind of
 * element. Input renderers also append a FieldBinding to the shared Bindings list, and RenderView
 * appends to Views. RenderRoot reads Bindings, Events and Views only after base.RenderRoot
 * returns, so only entries added by then reach the script. Most inputs sit inside a pair of divs
 * that RenderControlGroupStart opens and RenderControlGroupFinish closes. In the tab strip, a tab
 * container marks its first visible panel Active, and RenderTab later reads that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static TelnoTia.Db.MultiLanguageUtils;
using TelnoTia.Db.Data;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;
using System.Web;

namespace TelnoTia.Db.Web
{
    /// <summary>
    /// Bootstrap 2 style form renderer: it uses control-group, controls, span* sizing,
    /// accordion-group and nav-tabs markup.
    /// </summary>
    public class BootstrapFormBuilder : FormBuilder
    {
		public BootstrapFormBuilder(Form form, User user) : base(form, user) { }

		/// <summary>
		/// Across this class, an Id of null means a new record: containers flagged HideIsNew are
		/// skipped and the script's isNew flag is set.
		/// </summary>
		public BootstrapFormBuilder(Form form, DbSession session, object id, User user)
			: base(form, session, id, user) { }

        public override void RenderRoot(bool noAction)
        {
            // The form's action is "#" and autocomplete is off, so the browser never submits it
            // natively; the generated script drives it.
            WriteTag("form", "form-horizontal", Form.Name, new KeyValuePair<string, string>("action", "#"), new KeyValuePair<string, string>("autocomplete", "off"));

            // These hidden fields are written only when the form is tied to an entity. Their ids
            // are prefixed with the form name, so two forms on one page do not share ids.
            if (Form.Entity != null)
            {
                Write("<input type=\"hidden\" id=\"" + Form.Name + "EntityName\" value=\"" + Form.Entity.Name + "\">");
                // String concatenation turns a null Id into an empty value attribute.
                Write("<input type=\"hidden\" id=\"" + Form.Name + "EntityId\" value=\"" + Id + "\">");
            }

            base.RenderRoot(noAction);

            // bool.ToString() gives "True"/"False", which JavaScript does not accept as literals,
            // so this map supplies the lowercase forms.
            var boolLC = new Dictionary<bool, string>();
            boolLC[true] = "true";
            boolLC[false] = "false";

            WriteLine("<script type='text/javascript'>");
            // Declares a global JavaScript variable named after the form, so Form.Name must be a
            // valid JavaScript identifier for the script to parse.
            WriteLine("var " + Form.Name + " = new TaldeniaFormData('" + Form.Name + "', " + boolLC[Form.IsNew] + ");");
            // Guid.Empty in "N" format is 32 zeros, so a form named Order gets the client Id
            // "Order" followed by 32 zeros.
            WriteLine("" + Form.Name + ".Id = '" + Form.Name + "" + Guid.Empty.ToString("N") + "'; ");
            // isNew comes from Id being null, while the constructor argument above comes from
            // Form.IsNew; the two can differ.
            WriteLine("" + Form.Name + ".isNew = " + JsonHelper.Serialize(Id == null) + "; ");
            WriteLine("" + Form.Name + ".isEditCard = " + JsonHelper.Serialize(Form.IsEditForm) + "; ");
            WriteLine("" + Form.Name + ".TitleFormula = \"" + Form.TitleFormula + "\"; ");
            WriteLine("" + Form.Name + ".Bindings = {}; ");

            // Each binding is registered in the order the elements were rendered, using the
            // JavaScript literal that FieldBinding.ToJS produces.
            foreach (FieldBinding bind in Bindings)
            {
                WriteLine("new Binding(" + Form.Name + ", " + bind.ToJS() + ");");
            }

            WriteLine("" + Form.Name + ".Rules = {}; ");
            WriteLine("" + Form.Name + ".Handlers = {}; ");

            // Handlers are ordered by Position, and by Name where positions tie, so the client
            // registration order is deterministic.
            foreach (FormHandler handler in Form.Handlers.OrderBy(i => i.Position).ThenBy(i => i.Name))
            {
                if (handler.Rule != null)
                {
                    // Only client-tier rules carry their script to the browser, encoded so it can
                    // sit inside a single-quoted literal; rules on any other tier are registered
                    // by name only.
                    if (handler.Rule.Tier == Tier.Client)
                    {
                        WriteLine("new Rule(" + Form.Name + ", '" + handler.Rule.Name + "', '" + HttpUtility.JavaScriptStringEncode(handler.Rule.Script) + "');");
                    }
                    else
                    {
                        WriteLine("new Rule(" + Form.Name + ", '" + handler.Rule.Name + "');");
                    }
                    Write("new FormHandler(" + Form.Name + ", '" + handler.Name + "', '" + handler.Rule.Name + "', [");
                }
                else
                {
                    // A handler with no rule gets an empty rule name but still emits its action
                    // list.
                    Write("new FormHandler(" + Form.Name + ", '" + handler.Name + "', '', [");
                }
                // Used to put ", " between the FormAction entries of the JavaScript array, so the
                // first entry has no leading comma.
                bool firstAction = true;
                foreach (FormHandlerAction action in handler.Actions)
                {
                    if (!firstAction)
                        Write(", ");
                    string elementName = "";
                    if (action.Element != null)
                        elementName = action.Element.Name;
                    string falseScript = "";
                    // Each branch's script is sent only when that branch runs on the client;
                    // otherwise an empty string goes in its place.
                    if (action.FalseTier == Tier.Client)
                    {
                        falseScript = HttpUtility.JavaScriptStringEncode(action.CultureFalseScript);
                    }
                    string trueScript = "";
                    if (action.TrueTier == Tier.Client)
                    {
                        trueScript = HttpUtility.JavaScriptStringEncode(action.CultureTrueScript);
                    }
                    // Action kinds are lowercased enum names. Messages are HTML-attribute encoded
                    // and scripts are JavaScript-string encoded before they go into single-quoted
                    // arguments.
                    Write("new FormAction('" + action.Id + "', '" + elementName + "', '" + action.TrueAction.ToString().ToLower() + "', '" + HttpUtility.HtmlAttributeEncode(action.CultureTrueMessage) + "', '" + action.FalseAction.ToString().ToLower() + "', '" + HttpUtility.HtmlAttributeEncode(action.CultureFalseMessage) + "', '" + trueScript + "', '" + falseScript + "')");
                    firstAction = false;
                }
                // Closes the action array and passes the handler's Position as the last argument.
                WriteLine("], " + handler.Position + ");");
            }

            WriteLine("" + Form.Name + ".EventHandlers = {}; ");

            foreach (FormEventBinding eventBind in Events)
            {
                // An event with no parent element is registered with an empty element name.
                if (eventBind.Parent != null)
                    WriteLine("new EventHandler(" + Form.Name + ", '" + eventBind.Parent.Name + "', '" + eventBind.Event + "', '" + eventBind.Handler.Name + "');");
                else
                    WriteLine("new EventHandler(" + Form.Name + ", '', '" + eventBind.Event + "', '" + eventBind.Handler.Name + "');");
            }

            WriteLine("" + Form.Name + ".Views = {}; ");

            foreach (FormElement view in Views)
            {
                // Maps each view element to its view name and to a jQuery id selector, for example
                // '#Orders' for an element named Orders.
                WriteLine("" + Form.Name + ".Views['" + view.Name + "'] = {ViewName: '" + view.View.Name + "', Name: '#" + view.Name + "'}; ");
            }
            // InitValues is embedded as an encoded string literal and parsed on the client, so
            // quotes or backslashes in the JSON cannot end the literal early.
            if (!String.IsNullOrEmpty(InitValues))
            {
                WriteLine(Form.Name + ".defaults = JSON.parse('" + HttpUtility.JavaScriptStringEncode(InitValues) + "');");
            }
            // Load runs only after bindings, rules, handlers, events, views and defaults are all
            // registered, because it is the last script statement before the page-level setup.
            WriteLine("" + Form.Name + ".Load(); ");
            WriteLine("if(" + Form.Name + ".Title) document.title = " + Form.Name + ".Title; ");
            // Opens the tab named by the page's "tab" query parameter.
            WriteLine("Taldenia.Workspace.showTab(getParameterByName('tab'));");
            // Popovers open on focus. The click handler cancels link navigation and focuses the
            // element so the popover shows.
            WriteLine("$('[rel=\"popover\"]').popover({ trigger:'focus', delay: { show: 500, hide: 500 } }).click(function(e) { e.preventDefault(); $(this).focus(); });");
            WriteLine("</script>");

            // The form tag is closed after the script, so the script block sits inside the form
            // element.
            WriteEndTag("form");
        }

        /// <summary>
        /// Writes a fixed-position chat note whose link calls ChatWindow() and whose label is
        /// Resources.SendMessage.
        /// </summary>
        protected void WriteChat()
        {
            WriteLine("<div class='note' style='width: 150px; position: fixed; background: url(\"/taldenia/img/chat-bubble.png\") no-repeat scroll 0px 0px transparent; height: 50px; top: 0px; margin-left: 936px; padding-top: 9px; padding-left: 15px;'><a href='javascript:ChatWindow(); void(0);'><img src='/taldenia/img/chat-mail.png' style='float:left'><div style='margin-left: 48px; font-size: 11px; line-height: 11px;'>" + Resources.SendMessage + "</div></a></div>");
        }

        /// <summary>
        /// The whole container, children included, is left out for new records when HideIsNew is
        /// set. Otherwise the output depends on ContainerStyle: accordion, tabs, or plain sections.
        /// </summary>
        protected override void RenderContainer(FormElement element)
        {
            if (Id == null && element.HideIsNew)
                return;
            if (element.ContainerStyle == ContainerStyle.Accordion)
            {
                WriteDiv("accordion", element.Name);
                WriteChildren(element);
                WriteEndDiv();
            }
            else if (element.ContainerStyle == ContainerStyle.Tab)
            {
                // Writes the tab headers here; the tab panes themselves come from WriteChildren
                // below via RenderPanel/RenderTab.
                WriteTag("ul", "nav nav-tabs", element.Name);
                var i = 0;
                foreach (var elem in element.Elements)
                {
                    // Only Panel children get a tab header. Panels hidden for new records are
                    // skipped before counting, so the first visible panel becomes active. Example:
                    // for a new record with children [A (HideIsNew), B, C], B gets i == 1.
                    if (elem.Type == FormElementType.Panel)
                    {
                        if (Id == null && elem.HideIsNew)
                            continue;
                        i++;
                        if (i == 1)
                        {
                            WriteTag("li", "active", elem.Name);
                            // Setting Active here is what makes RenderTab write B's pane with the
                            // "active in" classes.
                            elem.Active = true;
                        }
                        else
                        {
                            WriteTag("li", "", elem.Name);
                        }
                        WriteBeginTag("a");
                        // The href is the form name plus the panel name, which matches the pane id
                        // RenderTab writes.
                        WriteAttribute("href", "#" + Form.Name + elem.Name);
                        WriteAttribute("data-toggle", "tab");
                        WriteTagRightChar();
                        Write(elem.CultureTitle);
                        WriteEndTag("a");
                        WriteEndTag("li");
                    }
                }
                WriteEndTag("ul");
                // The pane wrapper's id has a "-tabs" suffix so it does not reuse the ul's id.
                WriteDiv("tab-content", element.Name + "-tabs");
                WriteChildren(element);
                WriteEndDiv();
            }
            else
            {
                WriteDiv("sections", element.Name);
                WriteChildren(element);
                WriteEndDiv();
            }
        }

        /// <summary>
        /// The rendering depends on the parent's style only when the parent is a Container;
        /// otherwise the panel is treated as Default. For a style other than these three, nothing
        /// is written.
        /// </summary>
        protected override void RenderPanel(FormElement element)
        {
            ContainerStyle style = ContainerStyle.Default;
            if (element.Parent != null && element.Parent.Type == FormElementType.Container)
                style = element.Parent.ContainerStyle;
            if (style == ContainerStyle.Default)
            {
                // A Default panel is a standalone collapsible group with no data-parent, so it
                // opens and closes independently.
                RenderAccordionGroup(element, null);
            }
            else if (style == ContainerStyle.Accordion)
            {
                // Passing the parent container makes Bootstrap's collapse close sibling groups
                // when this one opens.
                RenderAccordionGroup(element, element.Parent);
            }
            else if (style == ContainerStyle.Tab)
            {
                RenderTab(element, element);
            }
        }
        /// <summary>
        /// Writes one tab pane whose id is Form.Name + element.Name, matching the header link from
        /// RenderContainer, and copies the element's attributes onto the pane div.
        /// </summary>
        protected virtual void RenderTab(FormElement element, FormElement dataParent)
        {
            if (element.Active)
            {
                WriteDiv("tab-pane animated active in", Form.Name + element.Name, element.Attributes.Select(a => new KeyValuePair<string, string>(a.Name, a.Value)).ToArray());
            }
            else
            {
                WriteDiv("tab-pane animated", Form.Name + element.Name, element.Attributes.Select(a => new KeyValuePair<string, string>(a.Name, a.Value)).ToArray());
            }
            WriteChildren(element);
            WriteEndDiv();
        }

        /// <summary>
        /// Writes a collapsible group. The toggle link's href and the body's id both come from
        /// element.Id, which ties them together. It opens group, heading, body and inner divs; the
        /// heading closes early and the last three WriteEndDiv calls close inner, body and group.
        /// </summary>
        protected virtual void RenderAccordionGroup(FormElement element, FormElement dataParent)
        {
            WriteDiv("accordion-group");
            WriteDiv("accordion-heading");
            WriteBeginTag("a", "accordion-toggle");
            WriteAttribute("data-toggle", "collapse");
            if (dataParent != null)
            {
                WriteAttribute("data-parent", "#" + dataParent.Name);
            }
            WriteAttribute("href", "#" + element.Id.ToString());
            WriteTagRightChar();
            Write(element.CultureTitle);
            WriteEndTag("a");
            WriteEndDiv();
            // Active panels start expanded; the "in" class is Bootstrap's shown state for a
            // collapse body.
            if (element.Active)
            {
                WriteDiv("accordion-body collapse in", element.Id.ToString(), element.Attributes.Select(a => new KeyValuePair<string, string>(a.Name, a.Value)).ToArray());
            }
            else
            {
                WriteDiv("accordion-body collapse", element.Id.ToString(), element.Attributes.Select(a => new KeyValuePair<string, string>(a.Name, a.Value)).ToArray());
            }
            WriteDiv("accordion-inner");
            WriteChildren(element);
            WriteEndDiv();
            WriteEndDiv();
            WriteEndDiv();
        }

        /// <summary>
        /// Writes an empty placeholder div with the element's id and attributes. Children are
        /// written after it, outside the div. The element is queued in Views so RenderRoot can
        /// register it in the script.
        /// </summary>
        protected override void RenderView(FormElement element)
        {
            WriteBeginTag("div", null, element.Name);
            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }
            WriteTagRightChar();
            WriteEndDiv();
            WriteChildren(element);
            Views.Add(element);
        }

        /// <summary>
        /// Shortcut that always applies automatic sizing.
        /// </summary>
        private IDictionary<string, string> GetInputAttributes(FormElement element, params KeyValuePair<string, string>[] attributes)
        {
            return GetInputAttributes(element, true, attributes);
        }

        /// <summary>
        /// Builds the final attribute set for an input: the element's own attributes, then the
        /// caller's extra attributes, then a computed size class or width style. Element attribute
        /// names must be distinct, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private IDictionary<string, string> GetInputAttributes(FormElement element, bool setSize, params KeyValuePair<string, string>[] attributes)
        {
            string classes = "";
            string style = "";
            if (setSize)
            {
                // Sizing uses the bound field when there is one, otherwise the element itself. For
                // a reference field with a display field, the display field's length is used
                // instead.
                MetaProperty fd = (MetaProperty)element.Field ?? element;
                if (fd.DataRef != null && !String.IsNullOrEmpty(fd.DataRef.EntityDisplayFieldName)) fd = fd.DataRef.FindField(fd.DataRef.EntityDisplayFieldName, true);

                // An explicit DisplayWidth wins over length-based classes; for example, 120 gives
                // the inline style "width: 120px; ".
                if (element.DisplayWidth > 0)
                {
                    style = style + "width: " + element.DisplayWidth + "px; ";
                }
                else if (element.InputType == InputType.LabelCombo)
                {
                    classes = "span2";
                }
                else
                {
                    // Length rules: 0 or above 100 gives span8, below 11 gives span2, and 11 to
                    // 100 gives no class. For example, a length of 50 adds nothing and a length of
                    // 8 adds span2.
                    if (fd.Length == 0 || fd.Length > 255)
                    {
                        classes = "span8";
                    }
                    else
                    {
                        if (fd.Length > 100)
                        {
                            classes = "span8";
                        }
                        else
                        {
                            if (fd.Length < 11)
                            {
                                classes = "span2";
                            }
                        }
                    }
                }
            }

            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (FormElementAttribute attr in element.Attributes)
            {
                string val = attr.Value;
                string key = attr.Name;
                // Extra attributes whose name matches an element attribute, ignoring case, are
                // appended to that attribute's value with a space.
                if (attributes != null)
                {
                    foreach (var pair in attributes)
                    {
                        if (String.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            val = (val + " " + pair.Value).Trim();
                        }
                    }
                }
                result.Add(key, val);
            }

            // The extra attributes are then applied by exact key: appended when the key exists,
            // added when it does not.
            if (attributes != null)
            {
                foreach (var pair in attributes)
                {
                    if (result.ContainsKey(pair.Key))
                    {
                        result[pair.Key] = (result[pair.Key] + " " + pair.Value).Trim();
                    }
                    else
                    {
                        result[pair.Key] = pair.Value;
                    }
                }
            }
            // The computed size class goes after any existing classes. For example, "wide" becomes
            // "wide span2".
            if (!String.IsNullOrEmpty(classes))
            {
                if (result.ContainsKey("class"))
                {
                    result["class"] = (result["class"] + " " + classes).Trim();
                }
                else
                {
                    result["class"] = classes;
                }
            }
            if (!String.IsNullOrEmpty(style))
            {
                if (result.ContainsKey("style"))
                {
                    result["style"] = (result["style"] + " " + style).Trim();
                }
                else
                {
                    result["style"] = style;
                }
            }
            return result;
        }

        /// <summary>
        /// Common input pattern: open the control group, write the input and its children, close
        /// the group, then record a binding. The binding points at the control group id and uses
        /// FieldName, or the element Name when FieldName is empty.
        /// </summary>
        protected override void RenderTextInput(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteInput("text", element.Name, GetInputAttributes(element));
            WriteChildren(element);
            RenderControlGroupFinish(element);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                Bindings.Add(new FieldBinding("text", element, controlGroupName, element.Name, null));
            }
            else
            {
                Bindings.Add(new FieldBinding("text", element, controlGroupName, element.FieldName, null));
            }
        }
        protected override void RenderPasswordInput(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            IDictionary<string, string> attributes = GetInputAttributes(element);
            // Set after GetInputAttributes so it overrides any autocomplete value from the
            // element's attributes.
            attributes["autocomplete"] = "off";
            // The input is written with an empty type and becomes a password field about 10 ms
            // after document ready, through the script below.
            WriteInput("", element.Name, attributes);
            Write("<script> $(function(){setTimeout(function(){$(\"input#" + element.Name + "\").attr(\"type\",\"password\");},10);});</script>");
            WriteChildren(element);
            RenderControlGroupFinish(element);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                // Password fields bind as plain "text" values on the client.
                Bindings.Add(new FieldBinding("text", element, controlGroupName, element.Name, null));
            }
            else
            {
                Bindings.Add(new FieldBinding("text", element, controlGroupName, element.FieldName, null));
            }
        }
        /// <summary>
        /// Same markup as a text input; only the binding kind "number" differs.
        /// </summary>
        protected override void RenderNumberInput(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteInput("text", element.Name, GetInputAttributes(element));
            WriteChildren(element);
            RenderControlGroupFinish(element);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                Bindings.Add(new FieldBinding("number", element, controlGroupName, element.Name, null));
            }
            else
            {
                Bindings.Add(new FieldBinding("number", element, controlGroupName, element.FieldName, null));
            }
        }

        /// <summary>
        /// Writes a textarea with three rows and the span8 class. Its id and name attributes are
        /// written only when the element has a Name.
        /// </summary>
        protected override void RenderMultilineInput(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteBeginTag("textarea");
            if (!String.IsNullOrEmpty(element.Name))
            {
                WriteAttribute("id", element.Name);
                WriteAttribute("name", element.Name);
            }
            string rows = "3";
            string sizeClass = "span8";
            foreach (var pair in GetInputAttributes(element))
            {
                WriteAttribute(pair.Key, pair.Value);
            }
            WriteAttribute("class", sizeClass);
            WriteAttribute("rows", rows);
            WriteSelfClosingTagEnd();
            WriteEndTag("textarea");
            WriteChildren(element);
            RenderControlGroupFinish(element);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                Bindings.Add(new FieldBinding("text", element, controlGroupName, element.Name, null));
            }
            else
            {
                Bindings.Add(new FieldBinding("text", element, controlGroupName, element.FieldName, null));
            }
        }

        /// <summary>
        /// A read-only span that takes the element's attributes as they are, without sizing.
        /// Passing null to RenderControlGroupFinish leaves out the required marker even for
        /// non-nullable elements.
        /// </summary>
        protected override void RenderLabelInput(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteBeginTag("span");
            WriteAttribute("id", element.Name);
            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }
            WriteTagRightChar();
            WriteChildren(element);
            WriteEndTag("span");
            RenderControlGroupFinish(null);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                // Label bindings also carry the element's localized content.
                Bindings.Add(new FieldBinding("label", element, controlGroupName, element.Name, element.CultureContent));
            }
            else
            {
                Bindings.Add(new FieldBinding("label", element, controlGroupName, element.FieldName, element.CultureContent));
            }
        }
        /// <summary>
        /// Writes an empty select; only nullable combos get a blank first option, which allows the
        /// no-value choice. Nullable and non-nullable combos get different classes for the
        /// client-side select widget.
        /// </summary>
        protected override void RenderComboBox(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteBeginTag("select");
            WriteAttribute("name", element.Name);
            WriteAttribute("id", element.Name);
            WriteAttribute("data-placeholder", Resources.SelectValue);
            // The bare word "multiple" is written straight into the open tag as a boolean
            // attribute.
            if (element.IsMultiple)
                Write("multiple");

            IDictionary<string, string> attrs;
            if (element.IsNullable)
                attrs = GetInputAttributes(element, new KeyValuePair<string, string>("class", "chosen-select-deselect"));
            else
                attrs = GetInputAttributes(element, new KeyValuePair<string, string>("class", "chosen-select"));
            foreach (var pair in attrs)
            {
                WriteAttribute(pair.Key, pair.Value);
            }
            WriteTagRightChar();
            if (element.IsNullable)
                Write("<option value=\"\"></option>");
            WriteEndTag("select");
            // When the combo depends on another element, a ready handler passes both element names
            // to DependentCombobox.
            if( element.DependFormElement != null )
            {
                string content = string.Format( "$(function (){{ DependentCombobox(\"{0}\",\"{1}\"); }});", element.Name, element.DependFormElement.Name );
                Write( "<script>" + content + "</script>" );
            }
            WriteChildren(element);
            RenderControlGroupFinish(element);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                Bindings.Add(new FieldBinding("select", element, controlGroupName, element.Name, null));
            }
            else
            {
                Bindings.Add(new FieldBinding("select", element, controlGroupName, element.FieldName, null));
            }
        }
        /// <summary>
        /// Like RenderComboBox, but the placeholder is the element's title, span8 is always in the
        /// class, and no dependent-combo script is written.
        /// </summary>
        protected override void RenderAccountInput(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteBeginTag("select");
            WriteAttribute("id", element.Name);
            WriteAttribute("name", element.Name);
            WriteAttribute("data-placeholder", element.CultureTitle);
            if (element.IsMultiple)
                Write("multiple");
            IDictionary<string, string> attrs;
            if (element.IsNullable)
                attrs = GetInputAttributes(element, new KeyValuePair<string, string>("class", "chosen-select-deselect span8"));
            else
                attrs = GetInputAttributes(element, new KeyValuePair<string, string>("class", "chosen-select span8"));
            foreach (var pair in attrs)
            {
                WriteAttribute(pair.Key, pair.Value);
            }
            WriteTagRightChar();
            if (element.IsNullable)
                Write("<option value=\"\"></option>");
            WriteEndTag("select");
            WriteChildren(element);
            RenderControlGroupFinish(element);
            if (String.IsNullOrEmpty(element.FieldName))
            {
                Bindings.Add(new FieldBinding("select", element, controlGroupName, element.Name, null));
            }
            else
            {
                Bindings.Add(new FieldBinding("select", element, controlGroupName, element.FieldName, null));
            }
        }
        /// <summary>
        /// Only Date, Time and DateTime kinds write an input and a binding. Any other kind still
        /// gets the control group and children, but no input and no binding. These bindings always
        /// use FieldName, with no fallback to Name.
        /// </summary>
        protected override void RenderDatePicker(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            if (element.DataTypeKind == DataTypeKind.Date)
            {
                var attrs = GetInputAttributes(element, new KeyValuePair<string, string>("data-datepicker", "datepicker"));
                WriteInput("text", element.Name, attrs);
                Bindings.Add(new FieldBinding( "date", element, controlGroupName, element.FieldName, null));
            }
            else if (element.DataTypeKind == DataTypeKind.Time)
            {
                // Time inputs skip automatic sizing and always use span2.
                var attrs = GetInputAttributes(element, false, new KeyValuePair<string, string>("class", "span2"));
                WriteInput("text", element.Name, attrs);
                Bindings.Add(new FieldBinding("time", element, controlGroupName, element.FieldName, null));
            }
            else if (element.DataTypeKind == DataTypeKind.DateTime)
            {
                var attrs = GetInputAttributes(element, new KeyValuePair<string, string>("data-datepicker", "datepicker"));
                WriteInput("text", element.Name, attrs);
                Bindings.Add(new FieldBinding( "datetime", element, controlGroupName, element.FieldName, null));
            }
            WriteChildren(element);
            RenderControlGroupFinish(element);
        }
        /// <summary>
        /// Builds its own control-group markup instead of using RenderControlGroupStart, so the
        /// group id has a "label-" prefix and no required marker is written.
        /// </summary>
        protected override void RenderCheckBox(FormElement element)
        {
            string controlGroupName = "label-" + element.Name;

            WriteLine("<div id='" + controlGroupName + "' class='control-group' " + (element.IsVisible ? String.Empty : "style='display:none'") + ">");
            // label added to make checkbox visually line up with other rows
            WriteLine("  <label class='control-label'>&nbsp;</label>");
            WriteLine("  <div class='controls'>");
            WriteLine("    <label class='checkbox'>");
            Write("      <input type='checkbox' id='" + element.Name + "' name='" + element.Name + "'");

            // The element's attributes go directly into the open input tag, before the label text
            // is written.
            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }

            WriteLine("> " + element.CultureTitle);

            WriteLine("    </label>");
            WriteChildren(element);

            WriteLine("  </div>");
            WriteLine("</div>");

            Bindings.Add(new FieldBinding("checkbox", element, controlGroupName, element.FieldName, null));
        }

        /// <summary>
        /// The binding is recorded before the children are rendered, and the children come after
        /// the control group closes, so they sit outside it.
        /// </summary>
        protected override void RenderRadioButton(FormElement element)
        {
            string controlGroupName = RenderControlGroupStart(element);
            WriteLine("<label class='radio'>");

            Write("<input type='radio' id='" + element.Name + "' name='" + element.Name + "'");

            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }

            Write("> " + element.CultureTitle);

            WriteLine("</label>");

            RenderControlGroupFinish(element);

            Bindings.Add(new FieldBinding( "radio", element, controlGroupName, element.FieldName, null));

            WriteChildren(element);
        }

        /// <summary>
        /// Returns the control group id that bindings refer to. Hidden elements get display:none on
        /// the group. It opens two divs, control-group and controls, which RenderControlGroupFinish
        /// must close.
        /// </summary>
        protected string RenderControlGroupStart(FormElement element)
        {
            string controlGroupName = "control-group-" + element.Name;
            WriteDiv("control-group", controlGroupName, element.IsVisible ? new KeyValuePair<string, string>[0] : new[] { new KeyValuePair<string, string>("style", "display:none") });
            // Hidden inputs get a label with an empty target, so it is not tied to an input.
            if (element.InputType == InputType.Hidden)
            {
                WriteLabel(element.CultureTitle, "control-label", "", element.Popover);
            }
            else
            {
                WriteLabel(element.CultureTitle, "control-label", element.Name, element.Popover);
            }
            Writer.WriteLine();
            WriteDiv("controls");
            return controlGroupName;
        }

        /// <summary>
        /// Writes the required marker only for a non-nullable element, then the help-inline
        /// placeholder, then closes the controls and control-group divs.
        /// </summary>
        protected void RenderControlGroupFinish(FormElement element)
        {
            if (element != null && !element.IsNullable)
            {
                Write("<span class=\"required-input\" rel=\"tooltip\" title=\"" + Resources.Required + "\"></span>");
            }
            Write("<span class=\"help-inline\"></span>");
            WriteEndDiv();
            WriteEndDiv();
        }

        /// <summary>
        /// Buttons are anchors. The "btn" class is added to the element's attributes before they
        /// are written, and the children are rendered inside the anchor after its content.
        /// </summary>
        protected override void RenderButton(FormElement element)
        {
            WriteBeginTag("a");
            if (!String.IsNullOrEmpty(element.Name))
            {
                WriteAttribute("id", element.Name);
                WriteAttribute("name", element.Name);
            }
            element.AddCssClass("btn");
            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }
            WriteTagRightChar();

            Write(element.CultureContent);
            WriteChildren(element);
            WriteEndTag("a");
        }
    }
}
