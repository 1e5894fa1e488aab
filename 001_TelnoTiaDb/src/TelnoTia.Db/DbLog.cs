/*
 * Writes event-log entries, user page statistics and speed-test measurements to the database. Log
 * entries go through the writeEventToLog stored procedure, with the level given as one of the four
 * type strings. Overloads take either an open DbSession or a connection string. With a connection
 * string, a temporary session is opened and is closed in a finally block. The exception overloads
 * flatten the message and stack trace into the description, and the overload with a user name also
 * walks inner exceptions.
 */
using System;

namespace TelnoTia.Db
{
    public static class DbLog
    {
        /// <summary>
        /// These strings are passed as the type parameter of writeEventToLog.
        /// </summary>
        public const string Error = "Error";
        public const string Information = "Information";
        public const string Warning = "Warning";
        public const string Debug = "Debug";

        /// <summary>
        /// Opens a fresh session for each call. Open runs outside the try block, so if opening
        /// fails, Close is not attempted.
        /// </summary>
        private static void Write(string connectionString, string type, string userName, string source, string description)
        {
            var session = new DbSession(connectionString);
            session.Open();
            // The finally block closes the session even when the procedure call throws; the
            // exception still reaches the caller.
            try
            {
                Write(session, type, userName, source, description);
            }
            finally
            {
                session.Close();
            }
        }

        public static void Write(DbSession session, string type, string userName, string source, string description)
        {
            session.ExecuteStoredProcNonQuery("writeEventToLog",
                new SqlParam("type", type),
                new SqlParam("UserName", userName),
                new SqlParam("source", source),
                new SqlParam("description", description));
        }

        /// <summary>
        /// The date parameter is always sent as DBNull.Value rather than a value from the caller.
        /// The other arguments pass through unchanged, and a null entityId or dataId is handed to
        /// SqlParam as is.
        /// </summary>
        public static void WriteStats(DbSession session, string account, string page, string pageTitle, string ip, string type, string action, Guid? entityId, int? dataId)
        {
            session.ExecuteStoredProcNonQuery("SaveUserStats",
                new SqlParam("date", DBNull.Value),
                new SqlParam("account", account),
                new SqlParam("page", page),
                new SqlParam("pageTitle", pageTitle),
                new SqlParam("ip", ip),
                new SqlParam("statType", type),
                new SqlParam("statAction", action),
                new SqlParam("EntityId", entityId),
                new SqlParam("dataId", dataId));
        }

        /// <summary>
        /// The description is sent as an empty string rather than null.
        /// </summary>
        private static void Write(string connectionString, string type, string userName, string source)
        {
            Write(connectionString, type, userName, source, "");
        }

        /// <summary>
        /// Among the log levels, only Error has a connection-string form; the other levels require
        /// an open session.
        /// </summary>
        public static void WriteError(string connectionString, string userName, string source, string description)
        {
            Write(connectionString, Error, userName, source, description);
        }

        public static void WriteError(DbSession session, string userName, string source, string description)
        {
            Write(session, Error, userName, source, description);
        }

        public static void WriteWarning(DbSession session, string userName, string source, string description)
        {
            Write(session, Warning, userName, source, description);
        }

        public static void WriteDebug(DbSession session, string userName, string source, string description)
        {
            Write(session, Debug, userName, source, description);
        }

        public static void WriteInformation(DbSession session, string userName, string source, string description)
        {
            Write(session, Information, userName, source, description);
        }

        public static void WriteError(string connectionString, Exception error)
        {
            // Message and StackTrace are joined with no separator, and a null part becomes empty.
            // StackTrace is null for an exception that was never thrown. Source and description
            // come from the outermost exception only.
            WriteError(connectionString, string.Empty, error.Source ?? string.Empty, (error.Message ?? string.Empty) + (error.StackTrace ?? string.Empty));
        }

        public static void WriteError(DbSession session, Exception error)
        {
            WriteError(session, string.Empty, error.Source ?? string.Empty, (error.Message ?? string.Empty) + (error.StackTrace ?? string.Empty));
        }

        /// <summary>
        /// Builds one description from the whole InnerException chain, prefixing each inner entry
        /// with "inner: ". For example, X wrapping Y gives X's message and stack, a newline,
        /// "inner: ", then Y's message and stack and a newline. Source comes from the outermost
        /// exception only.
        /// </summary>
        public static void WriteError(DbSession session, string user, Exception error)
        {
            Exception e = error;
            string message = string.Empty;
            while (e != null)
            {
                if (e != error)
                    message += "inner: ";
                message += (e.Message ?? string.Empty) + (e.StackTrace ?? string.Empty) + Environment.NewLine;
                e = e.InnerException;
            }
            WriteError(session, user, error.Source ?? string.Empty, message);
        }

        public static void WriteSpeedtestInfo(DbSession session, SpeedtestInfo speedtestInfo)
        {
            // Inserts directly into the Speedtest table with parameterized SQL instead of calling
            // a stored procedure.
            string sql = @"insert into Speedtest(EntityId, StartDateTime, FinishDateTime, Account, AccountId, IP, ElementType, ElementName, [Value]) 
            values (@EntityId, @StartDateTime, @FinishDateTime, @Account, @AccountId, @IP, @ElementType, @ElementName, @Value)";
            // Guid.Empty counts as having no entity, so it is sent as null; every other field is
            // sent as stored.
            session.ExecuteNonQuery(sql,
                new SqlParam("EntityId", speedtestInfo.EntityId == Guid.Empty ? null: (object)speedtestInfo.EntityId),
                new SqlParam("StartDateTime", speedtestInfo.StartDateTime),
                new SqlParam("FinishDateTime", speedtestInfo.FinishDateTime),
                new SqlParam("Account", speedtestInfo.Account),
                new SqlParam("AccountId", speedtestInfo.AccountId),
                new SqlParam("IP", speedtestInfo.Ip),
                new SqlParam("ElementType", speedtestInfo.ElementType),
                new SqlParam("ElementName", speedtestInfo.ElementName),
                new SqlParam("Value", speedtestInfo.Value));
        }
    }

    /// <summary>
    /// Holds one speed-test measurement, with one public field per Speedtest column filled by
    /// WriteSpeedtestInfo.
    /// </summary>
    public class SpeedtestInfo
    {
        public Guid EntityId;

        public DateTime StartDateTime;
        public DateTime FinishDateTime;

        public string Account;
        public long AccountId;
        public string Ip;
        
        public string ElementType;
        public string ElementName;
        
        public string Value;
    }
}
