/*
 * Wraps an Exchange Web Services client to turn queued mail records into Exchange tasks and
 * appointments. The constructor registers the AutoMapper profile, installs the certificate
 * callback, reads the connection settings and opens the client. The other methods rely on that
 * client and on the static mapper. Tasks are sent as mail built from an ICS export, while
 * appointments are created, fetched, updated and cancelled through the client directly.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Text;
using Aspose.Email;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Clients;
using TelnoTia.Db;
using System.IO;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Calendar;
using AutoMapper;
using Aspose.Email.Mapi;
using TelnoTia.Db.Web.Properties;

namespace TelnoTia.Db.Web.MsExchange
{
    public class MsExchangeManager : IMsExchangeManager
    {
        readonly IEWSClient client;

        public MsExchangeManager()
        {
            Mapping.MsExchangeProfile.Register();

            //настраиваем глобальный колбэк на проверку валидности серт, т.к. наш не валиден: без проверки пропускаем только сервер Exchange
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None ||
                sender is HttpWebRequest request && request.RequestUri.Host == new Uri(Settings.Default.MsExchangeServiceURL).Host;

            //читаем настройки подключения
            string globalurl= Settings.Default.MsExchangeServiceURL;
            string login= Settings.Default.MsExchangeLogin;
            string password= Settings.Default.MsExchangePassword;
            string domain= Settings.Default.MsExchangeDomain;

            try
            {
                client = EWSClient.GetEWSClient(globalurl, login, password, domain);
            }
            catch (Exception ex)
            {
                // A failed connection is written to the database log and then rethrown with its
                // stack intact, so construction fails and no instance is left holding a null
                // client.
                DbLog.WriteError(System.Configuration.ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString, ex);
                throw;
            }
        }
        public void CreateTask(MailQueue mailQueue)
        {
            ExchangeTask task = Mapper.Map<MailQueue, ExchangeTask>(mailQueue);

            using (MemoryStream msgStream = new MemoryStream())
            {
                task.Save(msgStream, TaskSaveFormat.ICS);

                // Save leaves the position at the end of the stream; without rewinding, Load would
                // start reading from the end.
                msgStream.Seek(0, SeekOrigin.Begin);

                MailMessage m = MailMessage.Load(msgStream, new MsgLoadOptions() { PreserveTnefAttachments = true });
                
                // The recipients, subject and body of the loaded message are overwritten from the
                // mapped task, and Body is set to empty after HtmlBody has been assigned.
                m.To = task.Attendees;
                m.Subject = task.Subject;
                m.HtmlBody = task.Body;
                m.IsBodyHtml=true;
                m.Body = "";
                m.SubjectEncoding = Encoding.Unicode;
                

                client.Send(m);
            }
        }
        public void UpdateTask(string taskUri)
        {
            ExchangeTask task = client.FetchTask(taskUri);
            client.UpdateTask(task);
        }
        public void DeleteTask(string taskUri)
        {
            throw new NotSupportedException();
        }
        public string CreateAppointment(MailQueue mailQueue)
        {
            Appointment appointmentSource = Mapper.Map<MailQueue, Appointment>(mailQueue);

            return client.CreateAppointment(appointmentSource);
        }
        public void UpdateAppointment(string guid, MailQueue mailQueue)
        {
            Appointment appointmentDest = client.FetchAppointment(guid);

            // Mapping into the fetched instance keeps whatever the mapping does not touch from the
            // server copy before it is saved back.
            Mapper.Map<MailQueue, Appointment>(mailQueue, appointmentDest);

            client.UpdateAppointment(appointmentDest);
        }
        public void DeleteAppointment(string guid)
        {
            client.CancelAppointment(guid);
        }

        
    }


}
