namespace TelnoTia.Db.Web
{
    /// <summary>
    /// Состояние отложенного вызова обработчика (DataHandlerCall.State)
    /// </summary>
    public enum DataHandlerCallStatus
    {
        /// <summary>
        /// Stored as an int by UpdateDataHandlerCall, so renumbering changes the meaning of rows
        /// already saved.
        /// </summary>
        ToDo = 1,
        Executed = 2
    }
}
