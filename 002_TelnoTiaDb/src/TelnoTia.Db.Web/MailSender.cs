/*
 * Drains the mail queue in two ways. Each reads pending entries through the DAO, opens one SMTP
 * client for the batch, and writes each outcome back with MailQueue.WriteToDB. ProcessMail handles
 * entries one at a time: it dispatches by type to e-mail, meeting or task processing, and honours
 * users' opt-out and an optional retry limit counted from the entry's note. SendDigest joins
 * consecutive entries for the same recipient into one message framed by the model's digest header,
 * footer and subject. A failure while processing an entry is recorded as Error status plus the
 * exception text in the note, and the batch carries on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using TelnoTia.Db.Data;
using static TelnoTia.Db.Meta.Model;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace TelnoTia.Db.Web
{
    public class MailSender
    {
        /// <summary>
        /// Returns the first n for which the note has no " Try{n}:" marker, which is one more than
        /// the number of failed attempts logged by ProcessMail. A null or empty note gives 1; a
        /// note holding " Try1:" and " Try2:" gives 3.
        /// </summary>
        public static int GetTryNo(string note)
        {
            var result = 1;
            if (!string.IsNullOrEmpty(note))
            {
                for (; note.IndexOf(string.Format(" Try{0}:", result)) >= 0; result++) ;
            }

            return result;
        }

        public static void ProcessMail(TelnoTia.Db.Meta.Model model, string smtp, int smtpPort, string email, string password, int mailRetryLimit = 0)
        {
            var mails = new List<MailQueue>();


            using (var table = model.Session.DAO.GetUnsendedMailQueue((int)MailQueueStatus.Sent))
            {


                foreach (DataRow row in table.Rows)
                {
                    mails.Add(new MailQueue(row));
                }
            }//using

            using (var client = new SmtpClient(smtp, smtpPort))
            {
                client.Credentials = new NetworkCredential(email, password);
                // Any port other than 25 turns on SSL.
                if (smtpPort != 25)
                {
                    client.EnableSsl = true;
                }

                var users = User.GetAllUsers(model.Session, true);
                foreach (var mail in mails)
                {
                    var tryNo = 0;
                    try
                    {

                        tryNo = GetTryNo(mail.Note);
                        // A limit of 0 means no limit. With a limit of 3, an entry whose note
                        // already holds Try1 to Try3 gets 4 and is skipped without being written
                        // back, so its status stays as it was.
                        if (mailRetryLimit > 0 && tryNo > mailRetryLimit)
                        {
                            // Если лимит задан и превышен, то пропускаем письмо
                            continue;
                        }


                        // если пользователь написал, что не хоче получать письма, и письмо не удаление -> он в пропуск
                        if (!users.Any(i => i.EMail.Trim().Equals(mail.To.Trim(), StringComparison.InvariantCultureIgnoreCase) && !i.IsReceiveMail) || mail.Action == MailAction.Delete)
                        {
                            // The check above lets the entry through unless a user whose trimmed
                            // e-mail equals the recipient, ignoring case, has IsReceiveMail off;
                            // Delete actions pass in every case. A Type that matches none of the
                            // three branches does nothing here.
                            if (mail.Type == (int)MailType.Email)
                                mail.ProcessMail(client);

                            if (mail.Type == (int)MailType.Meeting)
                                mail.ProcessMeeting(model);

                            if (mail.Type == (int)MailType.Task)
                                mail.ProcessTask(model);
                        }
                        else
                            mail.Note += "\r\n skip ";

                        // Reached for sent, opted-out and unmatched-type entries alike, so all of
                        // them are stored with Sent status.
                        mail.Status = MailQueueStatus.Sent;
                        mail.Note += "\r\n Sent.";

                    }
                    catch (Exception ex)
                    {
                        mail.Status = MailQueueStatus.Error;
                        // GetTryNo counts the Try marker written here on the next run.
                        mail.Note += "\r\n" + DateTime.Now.ToString() + string.Format(" Try{0}:", tryNo) + ex.Message + "\r\n" + ex.StackTrace;
                    }
                    mail.WriteToDB(model.Session);
                } // foreach (var mail in mails) 
            } // using                              
        }// send method

        public static void SendDigest(TelnoTia.Db.Meta.Model model, string smtp, int smtpPort, string email, string password)
        {
            var mails = new List<MailQueue>();


            using (var table = model.Session.DAO.GetUnsendedDidgest((int)MailQueueStatus.Sent))
            {

                foreach (DataRow row in table.Rows)
                {
                    mails.Add(new MailQueue(row));
                }
            }//using

            using (var client = new SmtpClient(smtp, smtpPort))
            {
                client.Credentials = new NetworkCredential(email, password);
                if (smtpPort != 25)
                {
                    client.EnableSsl = true;
                }


                // Bodies are accumulated until the recipient changes, so the grouping relies on
                // one recipient's entries arriving next to each other; prev is the index of the
                // last entry of the previous group. For recipients A, A, B, indexes 0 and 1 go out
                // as one digest at i = 1, then index 2 goes alone at i = 2.
                var digestMiddle = string.Empty;

                var prev = -1;
                for (int i = 0; i < mails.Count; i++)
                {
                    digestMiddle += mails[i].Body;
                    if (i == mails.Count - 1 || mails[i].To.Trim() != mails[i + 1].To.Trim())
                    {
                        var err = String.Empty;
                        try
                        {
                            // The digest is sent as the group's last entry, whose body and subject
                            // are overwritten; the other entries in the group are only marked.
                            mails[i].Body = model.DigestBegin + digestMiddle + model.DigestEnd;
                            mails[i].Subject = model.DigestSubject;
                            digestMiddle = string.Empty;

                            mails[i].ProcessMail(client);


                        }
                        catch (Exception ex)
                        {
                            err = "\r\n" + DateTime.Now.ToString() + ex.Message + "\r\n" + ex.StackTrace;

                        }

                        // Marks every entry of the group, from i back to just after prev, with the
                        // shared outcome.
                        for (var j = i; j > prev; j--)
                        {
                            mails[j].Status = string.IsNullOrEmpty(err) ? MailQueueStatus.Sent : MailQueueStatus.Error;
                            mails[j].Note += string.IsNullOrEmpty(err) ? " Sent. " : err;
                            mails[j].WriteToDB(model.Session);
                        }

                        prev = i;
                    }
                }//for

            }//using
        }//SendDigest

    }
}
