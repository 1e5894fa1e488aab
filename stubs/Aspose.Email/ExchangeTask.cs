// Stand-in for Aspose.Email (paid licence, cannot be used here): holds only the members this project calls,
// keeping the Exchange mailbox as files in a local folder.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Aspose.Email.Clients.Exchange;

namespace Aspose.Email.Clients.Exchange.WebService
{
    public enum ExchangeTaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }

    /// <summary>An Exchange task; stored as Tasks/&lt;UniqueUri&gt;.xml in the mailbox folder.</summary>
    [DataContract]
    public class ExchangeTask
    {
        [DataMember(Order = 0, Name = "UniqueUri")] internal string uniqueUri;

        /// <summary>The id the mailbox gave the task (a GUID); null until it is created.</summary>
        public string UniqueUri => uniqueUri;

        [DataMember(Order = 1)] public string Subject { get; set; }
        [DataMember(Order = 2)] public string Body { get; set; }
        [DataMember(Order = 3)] public bool IsBodyHtml { get; set; }
        [DataMember(Order = 4)] public ExchangeTaskStatus Status { get; set; }
        [DataMember(Order = 5)] public MailAddress Organizer { get; set; }
        [DataMember(Order = 6)] public MailAddressCollection Attendees { get; set; } = new MailAddressCollection();
        [DataMember(Order = 7)] public DateTime StartDate { get; set; }
        [DataMember(Order = 8)] public DateTime DueDate { get; set; }

        /// <summary>Writes the task as an iCalendar VTODO (UTF-8); the stream is left open.</summary>
        public void Save(Stream stream, TaskSaveFormat format)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (format != TaskSaveFormat.ICS) throw new NotSupportedException("Only TaskSaveFormat.ICS is supported.");
            using (var w = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                ICalendar.Line(w, "BEGIN:VCALENDAR");
                ICalendar.Line(w, "PRODID:-//TelnoTia//Aspose.Email stand-in//EN");
                ICalendar.Line(w, "VERSION:2.0");
                ICalendar.Line(w, "METHOD:REQUEST");
                ICalendar.Line(w, "BEGIN:VTODO");
                ICalendar.Line(w, "UID:" + (uniqueUri ?? Guid.NewGuid().ToString("D")));
                ICalendar.Line(w, "DTSTAMP:" + ICalendar.Date(DateTime.UtcNow));
                if (Organizer != null) ICalendar.Line(w, "ORGANIZER:mailto:" + Organizer.Address);
                foreach (var a in Attendees ?? new MailAddressCollection())
                    ICalendar.Line(w, "ATTENDEE;ROLE=REQ-PARTICIPANT:mailto:" + a.Address);
                ICalendar.Line(w, "SUMMARY:" + ICalendar.Escape(Subject));
                ICalendar.Line(w, "DESCRIPTION:" + ICalendar.Escape(Body));
                if (IsBodyHtml) ICalendar.Line(w, "X-ALT-DESC;FMTTYPE=text/html:" + ICalendar.Escape(Body));
                if (StartDate != default(DateTime)) ICalendar.Line(w, "DTSTART:" + ICalendar.Date(StartDate));
                if (DueDate != default(DateTime)) ICalendar.Line(w, "DUE:" + ICalendar.Date(DueDate));
                ICalendar.Line(w, "STATUS:" + (Status == ExchangeTaskStatus.Completed ? "COMPLETED"
                                             : Status == ExchangeTaskStatus.InProgress ? "IN-PROCESS" : "NEEDS-ACTION"));
                ICalendar.Line(w, "X-EXCHANGE-TASK-STATUS:" + Status);
                ICalendar.Line(w, "END:VTODO");
                ICalendar.Line(w, "END:VCALENDAR");
            }
        }
    }
}

namespace Aspose.Email.Clients.Exchange
{
    public enum TaskSaveFormat { ICS }
}
