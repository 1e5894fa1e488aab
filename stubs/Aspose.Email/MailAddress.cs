// Stand-in for Aspose.Email (paid licence, cannot be used here): holds only the members this project calls,
// keeping the Exchange mailbox as files in a local folder.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Aspose.Email
{
    /// <summary>An e-mail address.</summary>
    [DataContract]
    public class MailAddress
    {
        [DataMember(Name = "Address")] readonly string address;

        public MailAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                throw new ArgumentException("An e-mail address cannot be empty.", nameof(address));
            if (address.IndexOf('@') < 0)
                throw new FormatException("'" + address + "' is not an e-mail address.");
            this.address = address.Trim();
        }

        public string Address => address;

        public override string ToString() => address;
    }

    /// <summary>A list of e-mail addresses (To, Attendees).</summary>
    public class MailAddressCollection : List<MailAddress>
    {
    }
}
