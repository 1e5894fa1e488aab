namespace TelnoTia.Db.Web.Properties
{
    using System.Globalization;

    /// <summary>
    /// Ресурсы сборки: культура, в которой строятся формы
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Each thread holds its own value, which is null on a thread until it is set.
        /// </summary>
        [System.ThreadStatic]
        private static CultureInfo culture;

        /// <summary>Культура текущего потока (запроса)</summary>
        internal static CultureInfo Culture { get { return culture; } set { culture = value; } }
    }
}
