/*
 * Turns a form's meta tree into an HTML string and, on the same pass, collects field bindings and
 * enabled event handlers for client-side script. Render opens an HtmlTextWriter over a
 * StringWriter and stores it in Writer, which every Write helper uses, so the helpers work only
 * while Render runs. RenderRoot walks Form.Elements, RenderElement dispatches each element by type
 * to a virtual Render method, and container-like methods recurse through WriteChildren. Binding
 * elements, template inline blocks and field-bound tags add FieldBinding records, and each record
 * can emit itself as a JSON.parse script expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.IO;
using System.Reflection;

using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;
using TelnoTia.Db.Data;
using TelnoTia.Db.Web.Properties;

using Newtonsoft.Json;

namespace TelnoTia.Db.Web
{
    /// <summary>
    /// Построитель формы
    /// </summary>
    public class FormBuilder
    {
        /// <summary>
        /// Сессия БД
        /// </summary>
        public DbSession Session { get; set; }
        /// <summary>
        /// Мета объекта формы
        /// </summary>
        public Form Form { get; set; }
        /// <summary>
        /// Пользователь
        /// </summary>
        public User User { get; set; }
        /// <summary>
        /// Ответ сервера
        /// </summary>
        public HtmlTextWriter Writer { get; private set; }
        /// <summary>
        /// Идентификатор объекта
        /// </summary>
        public object Id { get; private set; }
        /// <summary>
        /// Все привязки полей
        /// </summary>
        protected List<FieldBinding> Bindings = new List<FieldBinding>();
        /// <summary>
        /// Все события
        /// </summary>
        protected List<FormEventBinding> Events = new List<FormEventBinding>();
        /// <summary>
        /// Список представлений
        /// </summary>
        protected List<FormElement> Views = new List<FormElement>();
        /// <summary>
        /// Все popover по свойствам объекта
        /// </summary>
        protected Dictionary<string, string> Popovers = new Dictionary<string, string>();

        public string InitValues;

        /// <summary>
        /// Creates a builder with no database session and no object id. With Id null, RenderElement
        /// and WriteChildren skip every element marked HideIsNew, and Session stays null unless the
        /// property is set afterwards.
        /// </summary>
        public FormBuilder(Form form, User user)
        {
            // Resources.Culture is a static setting, so assigning the current thread culture makes
            // later resource lookups use this request's culture.
            Resources.Culture = Thread.CurrentThread.CurrentCulture;
            Form = form;
            User = user;
        }

        /// <summary>
        /// Конструктор построителя формы
        /// </summary>
        /// <param name="form">Мета объекта формы</param>
        /// <param name="session">Сессия БД</param>
        /// <param name="id">Идентификатор объекта</param>
        /// <param name="user">Пользователь</param>
        public FormBuilder(Form form, DbSession session, object id, User user)
        {
            Resources.Culture = Thread.CurrentThread.CurrentCulture;
            Form = form;
            Session = session;
            User = user;
            // Id decides whether the object counts as new: a null id hides every HideIsNew element
            // and its subtree.
            Id = id;
        }

        /// <summary>
        /// Сгенерировать форму
        /// </summary>
        /// <returns>Форма</returns>
        public string Render(bool noAction)
        {
            // Bindings are rebuilt on each call, so a reused builder does not keep fields recorded
            // by an earlier pass.
            Bindings.Clear();

            using (var sw = new StringWriter())
            {
                try
                {
                    // Writer is assigned to the new writer inside the using, so every protected
                    // Write helper writes to the same HtmlTextWriter and therefore to sw.
                    using (var writer = Writer = new HtmlTextWriter(sw))
                    {

                        RenderRoot(noAction);

                        // Flushing moves any output the HtmlTextWriter has buffered into sw before
                        // the text is read.
                        sw.Flush();
                        Writer.Flush();
                    }
                }
                finally
                {
                    // Clearing Writer in finally makes helpers called after Render fail with a
                    // null reference rather than write to a disposed writer. If rendering throws,
                    // the partial markup is lost because the return below is never reached.
                    Writer = null;
                }
                return sw.ToString();
            }
        }

        /// <summary>
        /// Обработка корня формы
        /// </summary>
        public virtual void RenderRoot(bool noAction)
        {
            // Only form-level events whose handler is enabled are kept. Element events are
            // appended later by RenderElement, so form events come first in Events.
            Events.AddRange(Form.Events.Where(e => e.Handler.Enabled));

            // Top-level elements are rendered in meta order, and the output follows that order.
            foreach (FormElement element in Form.Elements)
                RenderElement(element);
        }

        #region Рендеринг по типам элементов

        /// <summary>
        /// Отрисовка элемента формы
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected void RenderElement(FormElement element)
        {
            // For a new object (Id null), an element marked HideIsNew is skipped together with its
            // whole subtree and all of its events.
            if (Id == null && element.HideIsNew)
                return;

            // Each element type maps to one Render method. Any other type value writes nothing,
            // but its events are still collected and a line break is still written.
            if (element.Type == FormElementType.Panel)
                RenderPanel(element);
            else if (element.Type == FormElementType.Container)
                RenderContainer(element);
            else if (element.Type == FormElementType.Input)
                RenderInput(element);
            else if (element.Type == FormElementType.Tag)
                RenderTag(element);
            else if (element.Type == FormElementType.Inline)
                RenderInline(element);
            else if (element.Type == FormElementType.Script)
                RenderScript(element);
            else if (element.Type == FormElementType.CSS)
                RenderCSS(element);
            else if (element.Type == FormElementType.Button)
                RenderButton(element);
            else if (element.Type == FormElementType.View)
                RenderView(element);
            else if (element.Type == FormElementType.ServerSide)
                RenderServerSide(element);
            else if (element.Type == FormElementType.Binding)
                RenderBinding(element);
            // Events are added after the element and its children have rendered, so a child's
            // enabled events come before its parent's.
            Events.AddRange(element.Events.Where(e => e.Handler.Enabled));
            // A line break follows every rendered element.
            WriteLine();
        }

        /// <summary>
        /// Walks a Binding subtree recursively and records a FieldBinding for each Input or Inline
        /// descendant without writing any markup. Any other child is only descended into, never
        /// rendered, and the HideIsNew check does not apply inside this subtree.
        /// </summary>
        private void RenderBinding(FormElement element)
        {
            foreach (var item in element.Elements)
            {
                if (item.Type == FormElementType.Input || item.Type == FormElementType.Inline)
                {
                    // Maps the element to a client binding type. Inline gives template, ComboBox
                    // gives select, RadioButton gives radio and MultilineBox gives text. A
                    // DatePicker gives date, time or datetime according to its data kind. Anything
                    // else falls back to the lower-cased enum name, so a NumberBox becomes
                    // numberbox and a DatePicker with another kind becomes datepicker.
                    var type = item.Type == FormElementType.Inline
                        ? "template"
                        : (item.InputType == InputType.ComboBox
                            ? "select"
                            : (item.InputType == InputType.RadioButton
                                ? "radio"
                                : (item.InputType == InputType.MultilineBox
                                    ? "text"
                                    : (item.InputType == InputType.DatePicker && item.DataTypeKind == DataTypeKind.Date
                                        ? "date"
                                        : (item.InputType == InputType.DatePicker && item.DataTypeKind == DataTypeKind.Time
                                            ? "time"
                                            : (item.InputType == InputType.DatePicker && item.DataTypeKind == DataTypeKind.DateTime
                                                ? "datetime"
                                                : item.InputType.ToString().ToLowerInvariant() //default
                                                )))))); 

                    // The block is the element name and the data path is FieldName when set,
                    // otherwise Name. For example, Name Price with an empty FieldName gives the
                    // path Price.
                    Bindings.Add(new FieldBinding(type, item, item.Name, ((string.IsNullOrEmpty(item.FieldName) ? item.Name : item.FieldName)), item.CultureContent));
                } 
                else
                {
                 // Nested groups are flattened, so bindings from any depth land in the single
                 // Bindings list.
                 RenderBinding(item);
                }
            }
        }

        /// <summary>
        /// Отрисовка дочерних узлов
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected void WriteChildren(FormElement element)
        {
            // The HideIsNew test repeats the one in RenderElement, so hidden children of a new
            // object are skipped by either route.
            foreach (FormElement child in element.Elements)
                if (Id != null || !child.HideIsNew)
                    RenderElement(child);
        }

        /// <summary>
        /// Отрисовка блока скрипта
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderScript(FormElement element)
        {
            WriteLine("<script type='text/javascript'>");
            // The localized content is written verbatim inside the script block, so it has to be
            // valid script and cannot contain a closing script tag.
            WriteLine(element.CultureContent);
            WriteLine("</script>");
        }

        /// <summary>
        /// Отрисовка блока стилей
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderCSS(FormElement element)
        {
            WriteLine("<style type='text/css'>");
            // Style blocks take Content rather than the localized CultureContent used by scripts.
            WriteLine(element.Content);
            WriteLine("</style>");
        }

        /// <summary>
        /// Отрисовка кнопки
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderButton(FormElement element)
        {
            // Meta attributes are written as given. The localized content then becomes the button
            // text, followed by any child elements inside the button.
            WriteBeginTag("button");
            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }
            WriteTagRightChar();
            Write(element.CultureContent);
            WriteChildren(element);
            WriteEndTag("button");
        }

        /// <summary>
        /// Отрисовка представления
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderView(FormElement element)
        {
            // Writes a header-only table: an empty first header cell, then one header cell per
            // visible column with its localized title.
            WriteBeginTag("table");
            foreach (FormElementAttribute attr in element.Attributes)
            {
                WriteAttribute(attr.Name, attr.Value);
            }
            WriteTagRightChar();
            WriteLine("<tr>");
            WriteLine("<th></th>");
            foreach (ViewColumn column in element.View.Columns)
                if (column.IsVisible)
                {
                    WriteLine("<th>");
                    Write(column.CultureTitle);
                    WriteLine("</th>");
                }
            WriteLine("</tr>");
            WriteEndTag("table");
            // Children are rendered after the closing table tag, so they follow the table instead
            // of sitting inside it.
            WriteChildren(element);
        }

        /// <summary>
        /// Отрисовка блока встроенного контента
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderInline(FormElement element)
        {
            // A template becomes an empty placeholder div plus a template binding that carries the
            // content and an empty data path. Non-template inline content is written straight into
            // the page.
            if (element.IsTemplate)
            {
                // The div's id is the element name, and WriteTag drops meta attributes whose value
                // is empty.
                WriteTag("div", null, element.Name, element.Attributes.Select(i => new KeyValuePair<string, string>(i.Name, i.Value)).ToArray());
                WriteEndTag("div");
                Bindings.Add(new FieldBinding("template", element, element.Name, "", element.CultureContent));
            }
            else
            {
                Write(element.CultureContent);
            }
        }

        /// <summary>
        /// Отрисовка блока встроенного сервер содержимого
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderServerSide(FormElement element)
        {
            // A div whose id is the element name wraps whatever the server-side type returns. With
            // empty Content the div stays empty.
            WriteTag("div", null, element.Name);

            if (!string.IsNullOrEmpty(element.Content))
            {
                try
                {
                    // Content holds a type name resolved through Type.GetType, so a type outside
                    // the calling assembly or mscorlib needs an assembly-qualified name.
                    var t = Type.GetType(element.Content);
                    if(t == null)
                        throw new ArgumentException("Type " + element.Content + " not found(" + element.Id + ")");
                    
                    // GetMethod finds only a public method named Render. It must be static, take
                    // no parameters and return a string, otherwise a check below or Invoke throws.
                    var method = t.GetMethod("Render");
                    if (method == null)
                        throw new ArgumentException("Method 'Render' not found in class " + element.Content + "(" + element.Id + ")");
                    if (!method.IsStatic)
                        throw new ArgumentException("Method 'Render' is not static in class " + element.Content + "(" + element.Id + ")");
                 
                    // The target is null because the method is static. An exception thrown inside
                    // Render arrives wrapped in a TargetInvocationException, which is why the log
                    // includes the inner exception.
                    var result = method.Invoke(null, null);
                    // A null return also fails this check, because null is not a string.
                    if (!(result is string))
                        throw new ArgumentException("Incorrect result type of method 'Render' in class " + element.Content + "(" + element.Id + ")");

                    // The returned string is written as raw markup inside the wrapper div.
                    Write((string)result);
                }
                catch (Exception exc)
                {
                    // Every failure in this block, including the ArgumentExceptions raised above,
                    // is logged with its message, the inner exception's message and stack trace,
                    // and the application base directory. User must be non-null here or this line
                    // throws instead.
                    DbLog.WriteError(Session, User.Name, "FormBuilder", exc.Message + Environment.NewLine + (exc.InnerException == null ? string.Empty : exc.InnerException.Message + Environment.NewLine + exc.InnerException.StackTrace) + Environment.NewLine + AppDomain.CurrentDomain.BaseDirectory);
                    // IsDbSaved is set in the exception data after the log write, so code that
                    // catches the exception can see the write already happened. The bare throw
                    // keeps the original stack trace.
                    exc.Data["IsDbSaved"] = true;
                    throw;
                }
            }
            WriteEndTag("div");
        }

        /// <summary>
        /// Отрисовка блока тэга
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderTag(FormElement element)
        {
            // An element with no content, no children and no bound field is written as an empty
            // open and close pair. It carries its Name as id and name, plus its meta attributes.
            if (string.IsNullOrEmpty(element.Content) && element.Elements.Count == 0 && element.Field == null)
            {
                //self-closing
                WriteBeginTag(element.Tag);
                WriteAttribute("id", element.Name);
                WriteAttribute("name", element.Name);
                foreach (FormElementAttribute attr in element.Attributes)
                {
                    WriteAttribute(attr.Name, attr.Value);
                }
                WriteTagRightChar();
                WriteEndTag(element.Tag);
                WriteLine();
            }
            else
            {
                //regular
                WriteBeginTag(element.Tag);
                // For a bound field the outer tag takes Name plus the suffix Outer, leaving the
                // plain Name for the inner span. For example, Name Amount gives outer id
                // AmountOuter and span id Amount.
                if (element.Field != null)
                {
                    WriteAttribute("id", element.Name + "Outer");
                    WriteAttribute("name", element.Name + "Outer");
                }
                else
                {
                    WriteAttribute("id", element.Name);
                    WriteAttribute("name", element.Name);
                }
                foreach (FormElementAttribute attr in element.Attributes)
                {
                    WriteAttribute(attr.Name, attr.Value);
                }
                WriteTagRightChar();

                WriteLine();
                if (element.Field != null)
                {
                    // The inner span repeats the meta attributes and starts with a non-breaking
                    // space as its only text.
                    WriteBeginTag("span");
                    foreach (FormElementAttribute attr in element.Attributes)
                    {
                        WriteAttribute(attr.Name, attr.Value);
                    }
                    WriteAttribute("id", element.Name);
                    WriteTagRightChar();
                    Write("&nbsp;");
                    WriteEndTag("span");
                    WriteLine();
                    // The label binding targets the outer block and reads FieldName when set, else
                    // Name.
                    if (string.IsNullOrEmpty(element.FieldName))
                        Bindings.Add(new FieldBinding("label", element, element.Name + "Outer", element.Name));
                    else
                        Bindings.Add(new FieldBinding("label", element, element.Name + "Outer", element.FieldName));
                }
                // Localized content and the children follow the optional span inside the same tag.
                Write(element.CultureContent);
                WriteChildren(element);
                WriteEndTag(element.Tag);
                WriteLine();
            }
        }

        /// <summary>
        /// Отрисовка контейнера
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderContainer(FormElement element)
        {
            // Containers and panels add only a bare container or section tag around their
            // children, with no attributes.
            WriteTag("container");
            WriteChildren(element);
            WriteEndTag("container");
        }

        /// <summary>
        /// Отрисовка панели
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderPanel(FormElement element)
        {
            WriteTag("section");
            WriteChildren(element);
            WriteEndTag("section");
        }

        #endregion


        #region Рендеринг по типам ввода inputs
        /// <summary>
        /// Отрисовка элементов ввода данных input
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderInput(FormElement element)
        {
            // A non-editable input gets a disabled attribute added to the meta element itself, so
            // the change stays on the Form object after this render. The Any check stops repeated
            // renders from adding it twice.
            if (!element.IsEditable)
            {
                if (!element.Attributes.Any(i => i.Name.Equals("disabled")))
                {
                    var attribute = new FormElementAttribute(element);
                    attribute.Name = "disabled";
                    attribute.Value = "disabled";
                    element.Attributes.Add(attribute);
                }
            }

            // Dispatch by input type; any type not listed here renders as a text input.
            if (element.InputType == InputType.NumberBox)
                RenderNumberInput(element);
            else if (element.InputType == InputType.ComboBox)
                RenderComboBox(element);
            else if (element.InputType == InputType.CheckBox)
                RenderCheckBox(element);
            else if (element.InputType == InputType.RadioButton)
                RenderRadioButton(element);
            else if (element.InputType == InputType.DatePicker)
                RenderDatePicker(element);
            else if (element.InputType == InputType.InputPicker)
                RenderAccountInput(element);
            else if (element.InputType == InputType.LabelBox)
                RenderLabelInput(element);
            else if (element.InputType == InputType.HiddenBox)
                RenderHiddenInput(element);
            else if (element.InputType == InputType.MultilineBox)
                RenderMultilineInput(element);
            else if (element.InputType == InputType.PasswordBox)
                RenderPasswordInput(element);
            else
                RenderTextInput(element);
        }

        /// <summary>
        /// Отрисовка поля-надписи
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderLabelInput(FormElement element)
        {
            // Each of these input methods writes only type, id and name through WriteInput. The
            // element's meta attributes are not copied onto the tag.
            WriteInput("span", element.Name);
        }

        /// <summary>
        /// Отрисовка текстового поля
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderTextInput(FormElement element)
        {
            WriteInput("text", element.Name);
        }

        /// <summary>
        /// Отрисовка поля ввода чисел
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderNumberInput(FormElement element)
        {
            // Number fields use a plain text input rather than a number input.
            WriteInput("text", element.Name);
        }

        /// <summary>
        /// Отрисовка многострочного текстового поля
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderMultilineInput(FormElement element)
        {
            // The textarea gets only an id and a fixed three-row height, with no name attribute.
            Write("<textarea rows='3' id='" + element.Name + "'></textarea>");
        }

        /// <summary>
        /// Отрисовка поля ввода пароля
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderPasswordInput(FormElement element)
        {
            WriteInput("password", element.Name);
        }

        /// <summary>
        /// Отрисовка невидимого поля ввода
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderHiddenInput(FormElement element)
        {
            WriteInput("hidden", element.Name);
        }

        /// <summary>
        /// Отрисовка поля ввода типа checkbox
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderCheckBox(FormElement element)
        {
            WriteInput("checkbox", element.Name);
        }

        /// <summary>
        /// Отрисовка поля ввода типа radiobutton
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderRadioButton(FormElement element)
        {
            WriteInput("radio", element.Name);
        }

        /// <summary>
        /// Отрисовка поля с выпадающим списком
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderComboBox(FormElement element)
        {
            // The combo box, like the picker below, writes an empty select with no id or name,
            // directly through Writer.
            Writer.Write("<select></select>");
        }

        /// <summary>
        /// Отрисовка поля типа AccountInput
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderAccountInput(FormElement element)
        {
            Writer.Write("<select></select>");
        }

        /// <summary>
        /// Отрисовка дата пикера
        /// </summary>
        /// <param name="element">Узел метаданных</param>
        protected virtual void RenderDatePicker(FormElement element)
        {
            // Every date picker renders as a date input whatever its data kind. The time and
            // datetime distinction exists only in the binding type chosen by RenderBinding.
            WriteInput("date", element.Name);
        }
        #endregion

        #region Вспомогательные методы вывода

        /// <summary>
        /// Создать пару имя-значение атрибута
        /// </summary>
        /// <param name="name">Имя атрибута</param>
        /// <param name="value">Значение атрибута</param>
        public KeyValuePair<string, string> Attr(string name, string value)
        {
            // Shorthand for building attribute pairs to pass to the params argument of WriteTag.
            return new KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// Подготовить строку для вставки в скрипт
        /// </summary>
        /// <param name="s">Строка</param>
        protected string ToJS(string s)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(s))
                return s;
            // Escapes single quotes and removes carriage returns and line feeds, so the value fits
            // in a single-quoted script string. For example, it's followed by a line break and ok
            // becomes it\'sok.
            return s.Replace("'", "\\'").Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Подготовить строку как литерал
        /// </summary>
        /// <param name="s">Строка</param>
        protected string ToLiteral(string s)
        {
            // HTML-encodes first, then turns line breaks into spaces, then escapes single quotes.
            // Replacing Environment.NewLine before the single characters makes a CR LF pair one
            // space rather than two where NewLine is CR LF; for example, a<b, a line break and c
            // becomes a&lt;b c.
            if (!string.IsNullOrEmpty(s))
            {
                s = HttpUtility.HtmlEncode(s);
                s = s.Replace(Environment.NewLine, " ");
                s = s.Replace('\n', ' ');
                s = s.Replace('\r', ' ');
                s = s.Replace("'", "\\'");
            }
            return s;
        }

        /// <summary>
        /// These thin wrappers all write through Writer, which holds a value only while Render
        /// runs.
        /// </summary>
        protected void Write(string value)
        {
            Writer.Write(value);
        }

        protected void WriteLine()
        {
            Writer.WriteLine();
        }

        protected void WriteLine(string value)
        {
            Writer.WriteLine(value);
        }

        /// <summary>
        /// The WriteBeginTag variants leave the start tag open so attributes can follow. The caller
        /// closes it with WriteTagRightChar or WriteSelfClosingTagEnd.
        /// </summary>
        protected void WriteBeginTag(string tagName)
        {
            Writer.WriteBeginTag(tagName);
        }

        protected void WriteBeginTag(string tagName, string cssClass)
        {
            Writer.WriteBeginTag(tagName);
            if (!string.IsNullOrEmpty(cssClass))
                Writer.WriteAttribute("class", cssClass);
        }

        /// <summary>
        /// Class and id are written only when non-empty.
        /// </summary>
        protected void WriteBeginTag(string tagName, string cssClass, string id)
        {
            Writer.WriteBeginTag(tagName);
            if (!string.IsNullOrEmpty(cssClass))
                Writer.WriteAttribute("class", cssClass);
            if (!string.IsNullOrEmpty(id))
                Writer.WriteAttribute("id", id);
        }

        /// <summary>
        /// Every end tag is followed by a line break.
        /// </summary>
        protected void WriteEndTag(string tagName)
        {
            Writer.WriteEndTag(tagName);
            Writer.WriteLine();
        }

        protected void WriteTagRightChar()
        {
            Writer.Write('>');
        }

        protected void WriteSelfClosingTagEnd()
        {
            Writer.Write(" />");
        }

        /// <summary>
        /// The WriteTag variants open and close the start tag in one call, skipping an empty class
        /// or id.
        /// </summary>
        protected void WriteTag(string tagName)
        {
            Writer.WriteBeginTag(tagName);
            Writer.Write('>');
        }

        protected void WriteTag(string tagName, string cssClass)
        {
            Writer.WriteBeginTag(tagName);
            if (!string.IsNullOrEmpty(cssClass))
                Writer.WriteAttribute("class", cssClass);
            Writer.Write('>');
        }

        protected void WriteTag(string tagName, string cssClass, string id)
        {
            Writer.WriteBeginTag(tagName);
            if (!string.IsNullOrEmpty(cssClass))
                Writer.WriteAttribute("class", cssClass);
            if (!string.IsNullOrEmpty(id))
                Writer.WriteAttribute("id", id);
            Writer.Write('>');
        }

        protected void WriteTag(string tagName, string cssClass, string id, params KeyValuePair<string, string>[] attributes)
        {
            Writer.WriteBeginTag(tagName);
            if (!string.IsNullOrEmpty(cssClass))
                Writer.WriteAttribute("class", cssClass);
            if (!string.IsNullOrEmpty(id))
                Writer.WriteAttribute("id", id);
            // Attributes with an empty value are dropped, so an attribute that is present but
            // empty cannot be produced through this method.
            if (attributes != null)
            {
                foreach (var attr in attributes)
                {
                    if (!string.IsNullOrEmpty(attr.Value))
                        WriteAttribute(attr.Key, attr.Value);
                }
            }
            Writer.Write('>');
        }

        protected void WriteInput(string type, string name)
        {
            // Delegates with no extra attributes.
            WriteInput(type, name, null);
        }

        protected void WriteInput(string type, string name, IDictionary<string, string> attributes)
        {
            // Writes a self-closing input tag. Type appears only when non-empty, a non-empty name
            // is used for both id and name, and extra attributes with empty values are skipped.
            WriteBeginTag("input");
            if (!string.IsNullOrEmpty(type))
                WriteAttribute("type", type);
            if (!string.IsNullOrEmpty(name))
            {
                WriteAttribute("id", name);
                WriteAttribute("name", name);
            }
            if (attributes != null)
            {
                foreach (var attr in attributes)
                {
                    if (!string.IsNullOrEmpty(attr.Value))
                        WriteAttribute(attr.Key, attr.Value);
                }
            }
            WriteSelfClosingTagEnd();
        }

        /// <summary>
        /// Each WriteDiv opens a div and breaks the line; the caller closes it with WriteEndDiv.
        /// </summary>
        protected void WriteDiv(string cssClass, string id, KeyValuePair<string, string>[] attributes)
        {
            WriteTag("div", cssClass, id, attributes);
            Writer.WriteLine();
        }

        protected void WriteDiv(string cssClass, string id)
        {
            WriteTag("div", cssClass, id);
            Writer.WriteLine();
        }

        protected void WriteDiv(string cssClass)
        {
            WriteTag("div", cssClass, null);
            Writer.WriteLine();
        }

        protected void WriteDiv()
        {
            WriteTag("div", null, null);
            Writer.WriteLine();
        }

        protected void WriteEndDiv()
        {
            // WriteEndTag already writes a line break, so the call below adds a second, blank
            // line.
            WriteEndTag("div");
            Writer.WriteLine();
        }

        /// <summary>
        /// Every attribute write goes through here, including those copied from meta attributes.
        /// </summary>
        protected void WriteAttribute(string name, string value)
        {
            Writer.WriteAttribute(name, value);
        }

        /// <summary>
        /// Отрисовка надписи поля (с всплывающей подсказкой, если она задана)
        /// </summary>
        /// <param name="label">Текст надписи</param>
        /// <param name="cssClass">CSS класс</param>
        /// <param name="forId">Идентификатор связанного поля</param>
        /// <param name="popover">Текст подсказки</param>
        protected void WriteLabel(string label, string cssClass, string forId, string popover)
        {
            // With a popover the label becomes an anchor that carries tooltip data: the label as
            // the original title and the popover as the title. Both pass through
            // MultiLanguageUtils.ReplaceSubstring and are attribute-encoded. The class gains
            // popover-label, so class col becomes col popover-label and an empty class becomes
            // popover-label.
            if (!string.IsNullOrEmpty(popover))
            {
                Writer.WriteBeginTag("a");
                Writer.WriteAttribute("href", "#");
                Writer.WriteAttribute("data-original-title", HttpUtility.HtmlAttributeEncode(MultiLanguageUtils.ReplaceSubstring(label)));
                Writer.WriteAttribute("data-html", "true");
                Writer.WriteAttribute("title", HttpUtility.HtmlAttributeEncode(MultiLanguageUtils.ReplaceSubstring(popover)));
                Writer.WriteAttribute("rel", "tooltip");
                if (!string.IsNullOrEmpty(cssClass))
                    cssClass += " popover-label";
                else
                    cssClass = "popover-label";
            }
            else
            {
                Writer.WriteBeginTag("label");
            }
            // Class and for are written the same way whether the tag is the anchor or the label.
            if (!string.IsNullOrEmpty(cssClass))
                Writer.WriteAttribute("class", cssClass);
            if (!string.IsNullOrEmpty(forId))
                Writer.WriteAttribute("for", forId);
            WriteTagRightChar();
            // The visible text is HTML-encoded without the ReplaceSubstring step applied to the
            // tooltip attributes.
            Writer.Write(HttpUtility.HtmlEncode(label));
            // Without a popover the label closes here. With one, an empty field-info span follows
            // the text before the anchor closes.
            if (string.IsNullOrEmpty(popover))
            {
                Writer.WriteEndTag("label");
                return;
            }
            Writer.WriteBeginTag("span");
            Writer.WriteAttribute("class", "field-info");
            WriteTagRightChar();
            Writer.WriteEndTag("span");
            Writer.WriteEndTag("a");
        }

        #endregion

        #region Хэнделеры скриптов для инпутов

        /// <summary>
        /// Opt-in serialization includes only members marked JsonProperty, so the Input meta
        /// reference is left out of serialized bindings.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class FieldBinding
        {
            /// <summary>
            /// Тип бинда
            /// </summary>
            [JsonProperty]
            public string Type { get; set; }

            /// <summary>
            /// Ссылка на input
            /// </summary>
            public FormElement Input { get; set; }

            /// <summary>
            /// Путь к значению в объекте
            /// </summary>
            [JsonProperty]
            public string DataPath { get; set; }

            /// <summary>
            /// Блок
            /// </summary>
            [JsonProperty]
            public string Block { get; set; }
            
            /// <summary>
            /// Имя элемента
            /// </summary>
            [JsonProperty]
            public string Name { get; set; }

            /// <summary>
            /// Имя свойства
            /// </summary>
            [JsonProperty]
            public string PropertyName { get; set; } 

            /// <summary>
            /// Заголовок
            /// </summary>
            [JsonProperty]
            public string Title { get; set; }

            /// <summary>
            /// Контент
            /// </summary>
            [JsonProperty]
            public string Content { get; set; }

            /// <summary>
            /// Обязательность
            /// </summary>
            [JsonProperty]
            public bool IsRequired { get; set; }

            /// <summary>
            /// Тип данных (text, string, datetime, button...)
            /// </summary>
            [JsonProperty]
            public string Kind { get; set; }

            /// <summary>
            /// Формат даты и прочего
            /// </summary>
            [JsonProperty]
            public string DisplayMask { get; set; }

            /// <summary>
            /// Гиперссылка на пикер
            /// </summary>
            [JsonProperty]
            public bool IsShowHyperlink { get; set; }

            /// <summary>
            /// Есть ли необходимость подгружать данные
            /// </summary>
            [JsonProperty]
            public bool IsNeedData { get; set; }

            /// <summary>
            /// Синхронная ли подгрузка данных для пикера?
            /// </summary>
            [JsonProperty]
            public bool IsSyncDataLoad { get; set; }

            /// <summary>
            /// Точность числа
            /// </summary>
            [JsonProperty]
            public int Precision { get; set; }

            /// <summary>
            /// Мин. точность дробной части числа (после запятой)
            /// </summary>
            [JsonProperty]
            public int Scale { get; set; }

            /// <summary>
            /// Конструктор
            /// </summary>
            /// <param name="type">Тип биндинга</param>
            /// <param name="input">Ссылка на мета-информацию</param>
            /// <param name="block">Блок</param>
            /// <param name="dataPath">Путь к значению в объекте</param>
            /// <param name="content">Контент</param>
            public FieldBinding(string type, FormElement input, string block, string dataPath, string content = null)
            {
                // The constructor copies values from the meta element once, whereas ToJS reads the
                // element again when called.
                Type = type;
                Block = block;
                Input = input;
                DataPath = dataPath;

                // Content stays null when no content is passed.
                if (content != null)
                    Content = content;

                if (input != null)
                {
                    Name = input.Name;
                    PropertyName = input.PropertyName;
                    Title = input.CultureTitle;
                    // A field is required exactly when its meta element is not nullable.
                    IsRequired = !input.IsNullable;
                    Kind = input.DataTypeKind.ToString().ToLower();
                    DisplayMask = input.DisplayMask;
                    IsShowHyperlink = input.IsShowHypelink;
                    // Data loading is needed unless the picklist comes from attributes only.
                    IsNeedData = input.PicklistSource != PicklistSource.AttributeOnly;
                    // Synchronous loading requires an attribute named data-sync whose value is
                    // exactly the lower-case text true.
                    IsSyncDataLoad = input.Attributes.Any(i => i.Name == "data-sync" && i.Value == "true");
                    
                    // Property name priority runs: the bound field's PropertyName, then the
                    // element's PropertyName, then Name on the next line. Without an input all
                    // three are null.
                    if (input.Field != null && !string.IsNullOrEmpty(input.Field.PropertyName))
                        PropertyName = input.Field.PropertyName;
                }

                if(string.IsNullOrEmpty(PropertyName)) PropertyName = Name;
                // Precision and Scale are copied only for numeric fields and stay 0 otherwise.
                if(input != null && input.Field != null && input.Field.DataTypeKind == DataTypeKind.Number )
                {
                    Precision = input.Field.Precision;
                    Scale = input.Field.Scale;
                }
            }


            public string ToJS()
            {
                // Builds the result straight from Input at call time. It therefore adds form,
                // elementName, name and dataLength, which the properties lack, and picks up later
                // changes to the element.
                var result = new Dictionary<string, object>();
                result["type"] = Type;
                result["content"] = Content;
                result["path"] = DataPath;
                // Block and name are prefixed with # for use as id selectors; for example, block
                // AmountOuter becomes #AmountOuter.
                result["block"] = "#" + Block;

                if (Input != null)
                {
                    // Input.Form must be set, or this line throws.
                    result["form"] = Input.Form.Name;
                    result["elementName"] = Input.Name;
                    result["name"] = "#" + Input.Name;
                    // Falls back to Name only when PropertyName is null, not when it is empty,
                    // unlike the constructor.
                    result["propertyName"] = Input?.PropertyName ?? Input.Name;
                    result["kind"] = Input.DataTypeKind.ToString().ToLower();
                    result["isRequired"] = !Input.IsNullable;
                    result["title"] = Input.CultureTitle;
                    result["isShowHyperlink"] = Input.IsShowHypelink;
                    result["isNeedData"] = Input.PicklistSource != PicklistSource.AttributeOnly;
                    result["isSyncDataLoad"] = Input.Attributes.Any(i => i.Name == "data-sync" && i.Value == "true");
                    result["dataLength"] = Input.Length;
                    // displayMask is omitted when empty, while every other key is always present
                    // once an input exists.
                    if (!string.IsNullOrEmpty(Input.DisplayMask))
                        result["displayMask"] = Input.DisplayMask;

                    if (Input.Field?.DataTypeKind == DataTypeKind.Number)
                    {
                        result["precision"] = Input.Field.Precision;
                        result["scale"] = Input.Field.Scale;
                    }
                }
                // The serialized JSON is escaped as a double-quoted script string and wrapped in
                // JSON.parse. The return value is script source that evaluates to the object, not
                // JSON itself.
                return $"JSON.parse(\"{HttpUtility.JavaScriptStringEncode(JsonHelper.Serialize(result))}\")";
            }
        }
        #endregion
    }
}
