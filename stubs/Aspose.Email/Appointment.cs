// Stand-in for Aspose.Email (paid licence, cannot be used here): holds only the members this project calls,
// keeping the Exchange mailbox as files in a local folder.
using System;
using System.Runtime.Serialization;

namespace Aspose.Email.Calendar
{
    /// <summary>A calendar appointment; stored as Calendar/&lt;UniqueId&gt;.xml in the mailbox folder.</summary>
    [DataContract]
    public class Appointment
    {
        [DataMember(Order = 0, Name = "UniqueId")] internal string uniqueId;
        [DataMember(Order = 1, Name = "Status")] internal string status = "CONFIRMED";   // CONFIRMED | CANCELLED

        /// <summary>The id the mailbox gave the appointment (a GUID); null until it is created.</summary>
        public string UniqueId => uniqueId;

        /// <summary>True once IEWSClient.CancelAppointment has cancelled it.</summary>
        public bool IsCancelled => status == "CANCELLED";

        [DataMember(Order = 2)] public DateTime StartDate { get; set; }
        [DataMember(Order = 3)] public DateTime EndDate { get; set; }
        [DataMember(Order = 4)] public string Location { get; set; }
        [DataMember(Order = 5)] public string Summary { get; set; }
        [DataMember(Order = 6)] public string Description { get; set; }
        [DataMember(Order = 7)] public MailAddress Organizer { get; set; }
        [DataMember(Order = 8)] public MailAddressCollection Attendees { get; set; } = new MailAddressCollection();
    }
}
