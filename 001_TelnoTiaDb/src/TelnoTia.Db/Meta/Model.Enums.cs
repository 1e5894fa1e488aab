namespace TelnoTia.Db.Meta
{
    using System;
    using System.Data.SqlClient;
    using System.ComponentModel;


    using TelnoTia.Db.Utility;
    using TelnoTia.Db.Properties;
    using TelnoTia.Db.Scripting;

    public partial class Model
    {
        /// <summary>
        /// Вид контейнера для представлеия полей
        /// </summary>
        public enum ContainerStyle
        {
            /// <summary>
            /// Информация представляется в виде секций
            /// </summary>
            Section,
            /// <summary>
            /// Информация предоставляется в виде закладок одна за другой.
            /// </summary>
            Tab,
            /// <summary>
            /// Информация представляется в виде раскрывающихся панелей.
            /// </summary>
            Accordion,
            /// <summary>
            /// Default is an alias of Section with the same value 0, not a separate style, so it
            /// compares equal to Section and a switch cannot have both as cases.
            /// </summary>
            Default = Section
        }
        /// <summary>
        /// Вид данных
        /// </summary>
        public enum DataTypeKind
        {
            /// <summary>
            /// Текст
            /// </summary>
            Text = 0,
            /// <summary>
            /// Объект
            /// </summary>
            Object = 1,
            /// <summary>
            /// Целое число
            /// </summary>
            Integer = 2,
            /// <summary>
            /// Число
            /// </summary>
            Decimal = 3,
            /// <summary>
            /// Дата
            /// </summary>
            Date = 4,
            /// <summary>
            /// Время
            /// </summary>
            Time = 5,
            /// <summary>
            /// Дата и время
            /// </summary>
            DateTime = 6,
            /// <summary>
            /// Да/Нет
            /// </summary>
            Boolean = 7,
            /// <summary>
            /// Многоязычная строка
            /// </summary>
            MLString = 8,
            /// <summary>
            /// Идентификатор
            /// </summary>
            Guid = 9,
            /// <summary>
            /// Number is an alias of Decimal with value 3. A stored kind of 3 reads back as either
            /// name.
            /// </summary>
            Number = Decimal
        }
        /// <summary>
        /// Вид атрибута элемента представления
        /// </summary>
        public enum FormElementAttributeType
        {
            /// <summary>
            /// Свойство элемента
            /// </summary>
            Property = 0,
            /// <summary>
            /// Событие элемента
            /// </summary>
            Event = 1
        }
        /// <summary>
        /// Метод передачи по почте
        /// </summary>
        public enum MailType
        {
            /// <summary>
            /// Почтовое сообщение
            /// </summary>
            Email = 1,
            /// <summary>
            /// Numbering starts at 1, so default(MailType), which is 0, matches no named member.
            /// </summary>
            Meeting = 2,
            Task = 3,
            /// <summary>
            /// Reminder is an alias of Email (value 1), not a separate delivery method.
            /// </summary>
            Reminder = Email
        }
        /// <summary>
        /// Определяет тип элемента представления
        /// </summary>
        public enum FormElementType
        {
            /// <summary>
            /// Встроенное представление элемента
            /// </summary>
            Inline = 0,
            /// <summary>
            /// HTML-тег элемент
            /// </summary>
            Tag = 1,
            /// <summary>
            /// Элемент для изменения представления
            /// </summary>
            CSS = 2,
            /// <summary>
            /// Элемент со сценарием
            /// </summary>
            Script = 3,
            /// <summary>
            /// Элемент ввода - поле ввода
            /// </summary>
            Input = 4,
            /// <summary>
            /// Представляет панель, которая является контейнером для других элментов
            /// </summary>
            Panel = 5,
            /// <summary>
            /// Контейнер для расположения элементов ввода и других элементов как секций, закладок или перечня
            /// </summary>
            Container = 6,
            /// <summary>
            /// Кнопка с обработчиком нажатия
            /// </summary>
            Button = 7,
            /// <summary>
            /// Представление данных
            /// </summary>
            View = 8,
            /// <summary>
            /// Встроенный текст для расчета на стороне сервеа
            /// </summary>
            ServerSideText = 9,
            /// <summary>
            /// Типизированный элемент
            /// </summary>
            TypicalElement = 10,
            /// <summary>
            /// Свойство представления
            /// </summary>
            Binding = 11,
            /// <summary>
            /// These three are aliases sharing the values of ServerSideText (9), TypicalElement
            /// (10) and Input (4). They add no new element types.
            /// </summary>
            ServerSide = ServerSideText,
            TypicalTag = TypicalElement,
            Editor = Input
        }

        /// <summary>
        /// Тип элемента представления
        /// </summary>
        public enum InputType
        {
            /// <summary>
            /// Не определен
            /// </summary>
            Auto,
            /// <summary>
            /// Представлячет обычный текст
            /// </summary>
            Text,
            /// <summary>
            /// Числовой тип
            /// </summary>
            Number,
            /// <summary>
            /// Выбор из предопределенных значений
            /// </summary>
            ComboBox,
            /// <summary>
            /// Флаг в виде галочки
            /// </summary>
            CheckBox,
            /// <summary>
            /// Для выбора из группы
            /// </summary>
            RadioButton,
            /// <summary>
            /// Элемент для отображения календаря и выбора дат
            /// </summary>
            DatePicker,
            /// <summary>
            /// Поиск аккаунтов пользоватлей
            /// </summary>
            Account,
            /// <summary>
            /// Выбор из перечня значений
            /// </summary>
            Select,
            /// <summary>
            /// Отображение текущего значения
            /// </summary>
            Label,
            /// <summary>
            /// Элемент, скрывающий значение
            /// </summary>
            Hidden,
            /// <summary>
            /// Многострочное поле ввода
            /// </summary>
            Multiline,
            /// <summary>
            /// Секретная парольная строка
            /// </summary>
            Password,
            /// <summary>
            /// The members above take implicit values from their position, starting with Auto = 0.
            /// Inserting a member among them renumbers every later member and each alias that
            /// points to it. Each alias below equals its target, e.g. NumberBox == Number == 2.
            /// </summary>
            NumberBox = Number,
            Combo = ComboBox,
            InputPicker = Account,
            LabelBox = Label,
            HiddenBox = Hidden,
            MultilineBox = Multiline,
            PasswordBox = Password,
            LabelCombo = Select
        }
    }
}
