using TelnoTia.Db.Data;

namespace TelnoTia.Db.Web.MsExchange
{
    /// <summary>
    /// Tasks are addressed by URI. Appointments are addressed by the string CreateAppointment
    /// returns, which UpdateAppointment and DeleteAppointment take as guid.
    /// </summary>
    interface IMsExchangeManager
    {
        /// <summary>
        /// Создает задачу
        /// </summary>
        void CreateTask(MailQueue mailQueue);

        /// <summary>
        /// Обновляет задачу
        /// </summary>
        void UpdateTask(string taskUri);

        /// <summary>
        /// Удаляет задачу
        /// </summary>
        void DeleteTask(string taskUri);

        /// <summary>
        /// Создает встречу в календаре
        /// </summary>
        string CreateAppointment(MailQueue mailQueue);

        /// <summary>
        /// Обновляет встречу в календаре
        /// </summary>
        void UpdateAppointment(string guid, MailQueue mailQueue);

        /// <summary>
        /// Удаляет встречу из календаря
        /// </summary>
        void DeleteAppointment(string guid);
    }
}
