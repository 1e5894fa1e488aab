/*
 * Pairs one DataRow of a pick list with its key and display text. The shorter constructor takes
 * the text from the display column through DbUtility.DbToString; the longer one accepts the text
 * ready-made.
 */
using System.Data;

namespace TelnoTia.Db
{
    /// <summary>
    /// Элемент списка выбора: ключ, отображаемый текст и исходная строка
    /// </summary>
    public class PicklistResultTuple
    {
        public PicklistResultTuple(DataRow row, string keyName, string displayName)
            : this(row, keyName, displayName, DbUtility.DbToString(row[displayName]))
        {
        }

        public PicklistResultTuple(DataRow row, string keyName, string displayName, string displayText)
        {
            Row = row;
            Key = row[keyName];
            DisplayText = displayText;
        }

        public object Key { get; private set; }

        public string DisplayText { get; private set; }

        public DataRow Row { get; private set; }
    }
}
