/*
 * Holds a stored multilingual value as an XML element with one v child per language and picks the
 * text to show for a requested language; ToString gives back the stored form on one line.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace TelnoTia.Db
{
    /// <summary>
    /// Клиентская сторона мультиязычной строки (тип MLString базы данных).
    /// Хранимая форма: &lt;MLString&gt;&lt;v l="ru"&gt;текст&lt;/v&gt;...&lt;/MLString&gt;
    /// </summary>
    [Serializable]
    public class MLString
    {
        private readonly XElement _value;

        public MLString(string storedValue)
        {
            _value = string.IsNullOrEmpty(storedValue) ? new XElement("MLString") : XElement.Parse(storedValue);
        }

        public string GetLangOrDefaultLang(string lang, string defaultLang)
        {
            // The lookup tries the requested language, then the default one, then the first v of
            // any language, comparing l case-insensitively. It returns null only when there is no
            // v at all.
            var item = _value.Elements("v").FirstOrDefault(v => string.Equals((string)v.Attribute("l"), lang, StringComparison.OrdinalIgnoreCase))
                ?? _value.Elements("v").FirstOrDefault(v => string.Equals((string)v.Attribute("l"), defaultLang, StringComparison.OrdinalIgnoreCase))
                ?? _value.Elements("v").FirstOrDefault();
            return item == null ? null : item.Value;
        }

        public override string ToString()
        {
            return _value.ToString(SaveOptions.DisableFormatting);
        }
    }
}
