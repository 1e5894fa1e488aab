// Stand-in for Aspose.Email (paid licence, cannot be used here): holds only the members this project calls,
// keeping the Exchange mailbox as files in a local folder.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Aspose.Email.Mapi;

namespace Aspose.Email
{
    /// <summary>A mail message; IEWSClient.Send stores it in the mailbox's Sent folder.</summary>
    [DataContract]
    public class MailMessage
    {
        [DataMember(Order = 0)] public MailAddressCollection To { get; set; } = new MailAddressCollection();
        [DataMember(Order = 1)] public string Subject { get; set; }
        [DataMember(Order = 2)] public string Body { get; set; }
        [DataMember(Order = 3)] public string HtmlBody { get; set; }
        [DataMember(Order = 4)] public bool IsBodyHtml { get; set; }
        [IgnoreDataMember] public Encoding SubjectEncoding { get; set; }

        [DataMember(Order = 5, Name = "SubjectEncoding")]
        string SubjectEncodingName
        {
            get { return SubjectEncoding?.WebName; }
            set { SubjectEncoding = value == null ? null : Encoding.GetEncoding(value); }
        }

        /// <summary>The iCalendar text the message carries (its text/calendar part), if it was loaded from one.</summary>
        [DataMember(Order = 6)] string Calendar { get; set; }

        /// <summary>Reads a message from iCalendar text (what ExchangeTask.Save writes): SUMMARY becomes the
        /// subject, DESCRIPTION / X-ALT-DESC the body, the attendees the recipients; the text is kept as the
        /// message's calendar part. The stream is left open.</summary>
        public static MailMessage Load(Stream stream, MsgLoadOptions options)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            string text;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                text = reader.ReadToEnd();
            // Only iCalendar text is read here; Aspose.Email with MsgLoadOptions loads an Outlook
            // MSG file.
            if (!text.TrimStart().StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("This stand-in loads messages from iCalendar text only.");

            var props = ICalendar.Read(text);
            string html = ICalendar.Get(props, "X-ALT-DESC");
            var message = new MailMessage
            {
                Subject = ICalendar.Get(props, "SUMMARY"),
                Body = ICalendar.Get(props, "DESCRIPTION"),
                HtmlBody = html,
                IsBodyHtml = html != null,
                Calendar = text
            };
            message.To.AddRange(props.Where(p => p.Key == "ATTENDEE").Select(p => new MailAddress(ICalendar.FromUri(p.Value))));
            return message;
        }
    }
}

namespace Aspose.Email.Mapi
{
    /// <summary>Options of MailMessage.Load (accepted; TNEF does not arise with iCalendar input).</summary>
    public class MsgLoadOptions
    {
        public bool PreserveTnefAttachments { get; set; }
    }
}
