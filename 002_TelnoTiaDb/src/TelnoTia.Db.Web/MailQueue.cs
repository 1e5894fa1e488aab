/*
 * Holds one row of the mail queue and carries out its delivery. An entry is loaded from a DataRow,
 * or filled in by hand and stored with InsertToDB; after an attempt, WriteToDB saves only the
 * status, note and last-attempt time. MailSender chooses which processing method to call from
 * Type: ProcessMail sends an HTML e-mail over SMTP, while ProcessMeeting and ProcessTask go
 * through MsExchangeManager. ProcessMeeting also writes a newly created appointment's id back into
 * the entity's MeetingGUID column. ConvertToICSString folds long text into lines that continue
 * with a leading space.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using static TelnoTia.Db.Meta.Model;
using TelnoTia.Db.Web.MsExchange;
using System.Configuration;
using TelnoTia.Db.Web.Helpers;

namespace TelnoTia.Db.Web
{
    public class MailQueue
    {
        public Guid ID;
        public string Body;
        public string To;
        public string Subject;
        public MailQueueStatus Status;
        public string Note;
        public DateTime? LastAttempt;

        public string From;
        public int Type;
        public string Place;
        public DateTime? BeginDate;
        public DateTime? EndDate;

        public bool Aggregate;

        /// <summary>
        /// EntityId and DataId identify the entity record a meeting belongs to; ExternalId is the
        /// appointment id used when deleting it.
        /// </summary>
        public Guid EntityId;
        public string DataId;
        public MailAction Action;
        public string ExternalId;

        public MailQueue(DataRow row)
        {
            ReadFromDataRow(row);
        }

        public MailQueue()
        { }

        /// <summary>
        /// Two columns differ from the field names: BeginDate and EndDate come from Begin and End.
        /// Status and Action are stored as integers and cast to their enums without any range
        /// check.
        /// </summary>
        private void ReadFromDataRow(System.Data.DataRow row)
        {
            ID = DbUtility.DbToGuid(row["MailQueueID"]);
            Body = DbUtility.DbToString(row["Body"]);
            To = DbUtility.DbToString(row["To"]);
            Subject = DbUtility.DbToString(row["Subject"]);
            Status = (MailQueueStatus)DbUtility.DbToInt(row["Status"]);
            Note = DbUtility.DbToString(row["Note"]);
            LastAttempt = DbUtility.DbToDateTimeNull(row["LastAttempt"]);
            From = DbUtility.DbToString(row["From"]);
            Type = DbUtility.DbToInt(row["Type"]);
            Place = DbUtility.DbToString(row["Place"]);
            BeginDate = DbUtility.DbToDateTimeNull(row["Begin"]);
            EndDate = DbUtility.DbToDateTimeNull(row["End"]);
            Aggregate = DbUtility.DbToBoolean(row["Aggregate"]);
            EntityId = DbUtility.DbToGuid(row["EntityId"]);
            DataId = DbUtility.DbToString(row["DataId"]);
            Action = (MailAction)DbUtility.DbToInt(row["Action"]);
            ExternalId = DbUtility.DbToString(row["ExternalId"]);
        }

        public void InsertToDB(DbSession session)
        {
            // Neither ID nor LastAttempt is passed to the insert.
            session.DAO.InsertMailQueue(Body, To, Subject, From, (int)Status, Note, Type, Place, BeginDate, EndDate, Aggregate, EntityId, DataId, (int)Action, ExternalId);            
        }


        /// <summary>
        /// Saves the outcome of a processing attempt; no other field of the row is written.
        /// </summary>
        public void WriteToDB(DbSession session)
        {
            session.DAO.UpdateMailQueue(ID, (int)Status, Note, LastAttempt);
        }

        /// <summary>
        /// Sends the entry as an HTML e-mail with a UTF-8 subject and body. An empty From falls
        /// back to the user name of the client's credentials, so those credentials must be a
        /// NetworkCredential, as MailSender sets them.
        /// </summary>
        public void ProcessMail(SmtpClient client)
        {
            var from = string.IsNullOrEmpty(From) ? ((NetworkCredential)client.Credentials).UserName : From;

            // Set before sending, so a failed send still records when it was tried.
            LastAttempt = DateTime.Now;
            using (var message = new MailMessage(from, To) { IsBodyHtml = true, Subject = Subject, Body = Body, SubjectEncoding = System.Text.Encoding.UTF8, BodyEncoding = System.Text.Encoding.UTF8 })
                client.Send(message);
        }

        /// <summary>
        /// An entry with the Delete action removes the appointment named by ExternalId and does
        /// nothing when ExternalId is empty. Any other action reads the entity record: if its
        /// MeetingGUID holds a value, the existing appointment is updated. Otherwise a new one is
        /// created and its id is saved back, so the next run for the same record updates instead of
        /// creating again.
        /// </summary>
        public void ProcessMeeting(TelnoTia.Db.Meta.Model model)
        {
                MsExchangeManager manager = new MsExchangeManager();

                if (Action == MailAction.Delete)
                {
                    if (!string.IsNullOrEmpty(ExternalId))
                        manager.DeleteAppointment(ExternalId);
                }
                else
                {
                    // SingleOrDefault throws if two entities share the id and yields null if none
                    // matches.
                    var entity = model.Entities.SingleOrDefault(e => e.Id == this.EntityId);
                    IDictionary<string, object> entityItems = EntityHelper.GetEntityData(model.Session, entity, this.DataId, true);
                    object externalId = null;
                    if (entityItems.ContainsKey("MeetingGUID") && !DbUtility.DbIsEmpty(entityItems["MeetingGUID"]))
                        externalId = entityItems["MeetingGUID"];
                    if (externalId != null)
                        manager.UpdateAppointment(externalId.ToString(), this);
                    else
                    {
                        string newGuid = manager.CreateAppointment(this);
                        UpdateMeetingGuid(entity, model.Session, newGuid);
                    }
                }
        }

        /// <summary>
        /// Writes newGuid into the record's MeetingGUID column under the system user context.
        /// Nothing is saved when the string is empty, when the entity is null, or when the entity
        /// has no such column; a string that does not parse as a Guid is only logged.
        /// </summary>
        private void UpdateMeetingGuid(TelnoTia.Db.Meta.Model.Entity entity, DbSession session, string newGuid)
        {
            if (!string.IsNullOrEmpty(newGuid))
            {
                Guid val;
                if (Guid.TryParse(newGuid, out val))
                {
                    if (entity != null && entity.Columns.Any(a => a.Name == "MeetingGUID"))
                    {
                        Dictionary<string, object> items = new Dictionary<string, object>();
                        items["MeetingGUID"] = val;
                        // A local copy is passed by ref, so any change SaveEntityData makes to it
                        // does not reach this.DataId.
                        object dataId = this.DataId;
                        TelsarioUserContext userContext = ContextHelper.GetSystemTelsarioUserContext(session);
                        EntityHelper.SaveEntityData(session, entity, ref dataId, items, false, userContext, 0, true);
                    }
                }
                else
                {
                    DbLog.WriteError(ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString, null, "MailSender", string.Format("Unable to parse string value {0} to Guid", newGuid));
                }
            }

        }

        public void ProcessTask(TelnoTia.Db.Meta.Model model)
        {
            MsExchangeManager manager = new MsExchangeManager();
            manager.CreateTask(this);
        }

        /// <summary>
        /// Breaks text into lines of bounded length and starts every line after the first with a
        /// space. The first pass puts a newline after the first 74 characters, then after every
        /// further 73; a '\n' in the source restarts the count, and the line that follows it gets
        /// 73 characters before a break. The second pass adds a space after every '\n'. For
        /// example, a 150-character string with no newlines becomes 74 characters, then a space and
        /// 73, then a space and 3.
        /// </summary>
        public string ConvertToICSString(string source)
        {
            StringBuilder result = new StringBuilder();

            int len = 0;

            for (int i = 0; i < source.Length; i++)
            {
                if (source[i] == '\n')
                    len = 0;

                result.Append(source[i]);

                if (len == 73)
                {
                    result.Append(Environment.NewLine);
                    len = 0;
                }

                len++;
            }

            for (int i = 0; i < result.Length; i++)
            {

                if (result[i] == '\n')
                {
                    // Environment.NewLine ends in '\n' on both Windows and Unix, so the breaks
                    // added above get the space as well.
                    result.Insert(i + 1, ' ');
                    i++;
                }
            }
            return result.ToString();
        }
    }
}
