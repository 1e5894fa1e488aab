namespace TelnoTia.Db.Web.Properties
{
    using System.Globalization;

    /// <summary>
    /// Ресурсы сборки: культура, в которой строятся формы
    /// </summary>
    internal class Resources
    {
        internal static CultureInfo Culture { get; set; }
    }
}
