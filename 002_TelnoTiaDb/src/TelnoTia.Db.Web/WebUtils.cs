using System.Collections.Generic;

namespace TelnoTia.Db.Web
{
    public static class WebUtils
    {
        /// <summary>
        /// Добавляет в данные параметры текущего пользователя и языка, доступные SQL правил и значений по умолчанию
        /// (@AccountName, @AccountId, @Lang)
        /// </summary>
        public static void AddAccountAndLangData(IDictionary<string, object> data, string userName, long userId)
        {
            // Indexer assignment overwrites existing AccountName, AccountId and Lang entries
            // instead of throwing on duplicates.
            data["AccountName"] = userName;
            data["AccountId"] = userId;
            data["Lang"] = MultiLanguageUtils.CurrentLanguage;
        }
    }
}
