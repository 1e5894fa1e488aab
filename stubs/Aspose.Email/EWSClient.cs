// Stand-in for Aspose.Email (paid licence, cannot be used here): holds only the members this project calls,
// keeping the Exchange mailbox as files in a local folder.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Aspose.Email.Calendar;
using Aspose.Email.Clients.Exchange.WebService;

namespace Aspose.Email.Clients
{
    /// <summary>An Exchange mailbox: appointments, tasks and sent messages.</summary>
    public interface IEWSClient
    {
        void Send(MailMessage message);
        string CreateAppointment(Appointment appointment);
        Appointment FetchAppointment(string uniqueId);
        void UpdateAppointment(Appointment appointment);
        void CancelAppointment(string uniqueId);
        string CreateTask(ExchangeTask task);
        ExchangeTask FetchTask(string taskUri);
        void UpdateTask(ExchangeTask task);
    }
}

namespace Aspose.Email.Clients.Exchange.WebService
{
    using Aspose.Email.Clients;

    public static class EWSClient
    {
        /// <summary>Opens the mailbox kept in the local folder that mailboxUri names (a path or a file:// URI),
        /// creating the folder if needed. Credentials are accepted and not checked.</summary>
        public static IEWSClient GetEWSClient(string mailboxUri, string username, string password, string domain)
        {
            if (string.IsNullOrWhiteSpace(mailboxUri)) throw new ArgumentException("The mailbox URI is empty.", nameof(mailboxUri));
            Uri uri;
            string folder = mailboxUri;
            if (Uri.TryCreate(mailboxUri, UriKind.Absolute, out uri))
            {
                if (!uri.IsFile)
                    throw new NotSupportedException("'" + mailboxUri + "' is not a local folder: this Aspose.Email stand-in keeps "
                        + "the mailbox as files in a local folder (a path or a file:// URI).");
                folder = uri.LocalPath;
            }
            return new FolderMailbox(Path.GetFullPath(folder));
        }
    }

    /// <summary>The mailbox as files: Calendar/, Tasks/ and Sent/ hold one XML file per item, named by its GUID.</summary>
    internal sealed class FolderMailbox : IEWSClient
    {
        readonly string root;

        public FolderMailbox(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        /// <summary>
        /// In this stub, Send only writes the message to the Sent folder and delivers it to no one.
        /// Aspose.Email instead submits the message to the Exchange server for delivery to its
        /// recipients.
        /// </summary>
        public void Send(MailMessage message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            Write(PathOf("Sent", Guid.NewGuid().ToString()), message);
        }

        public string CreateAppointment(Appointment appointment)
        {
            if (appointment == null) throw new ArgumentNullException(nameof(appointment));
            appointment.uniqueId = Guid.NewGuid().ToString("D");
            Write(PathOf("Calendar", appointment.uniqueId), appointment);
            return appointment.uniqueId;
        }

        public Appointment FetchAppointment(string uniqueId) => Read<Appointment>("Calendar", uniqueId);

        public void UpdateAppointment(Appointment appointment)
        {
            if (appointment == null) throw new ArgumentNullException(nameof(appointment));
            Read<Appointment>("Calendar", appointment.uniqueId);   // it must exist
            Write(PathOf("Calendar", appointment.uniqueId), appointment);
        }

        public void CancelAppointment(string uniqueId)
        {
            var appointment = FetchAppointment(uniqueId);
            appointment.status = "CANCELLED";
            Write(PathOf("Calendar", uniqueId), appointment);
        }

        public string CreateTask(ExchangeTask task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            task.uniqueUri = Guid.NewGuid().ToString("D");
            Write(PathOf("Tasks", task.uniqueUri), task);
            return task.uniqueUri;
        }

        public ExchangeTask FetchTask(string taskUri) => Read<ExchangeTask>("Tasks", taskUri);

        public void UpdateTask(ExchangeTask task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            Read<ExchangeTask>("Tasks", task.uniqueUri);   // it must exist
            Write(PathOf("Tasks", task.uniqueUri), task);
        }

        string PathOf(string folder, string id)
        {
            Guid guid;
            if (!Guid.TryParse(id, out guid))
                throw new ArgumentException("'" + id + "' is not an item id of this mailbox (it has not been created in it).");
            string dir = Path.Combine(root, folder);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, guid.ToString("D") + ".xml");
        }

        T Read<T>(string folder, string id)
        {
            string path = PathOf(folder, id);
            if (!File.Exists(path))
                throw new InvalidOperationException("The mailbox " + root + " has no item " + id + " in " + folder + ".");
            using (var stream = File.OpenRead(path))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        static void Write<T>(string path, T item)
        {
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
                new DataContractSerializer(typeof(T)).WriteObject(writer, item);
        }
    }
}
