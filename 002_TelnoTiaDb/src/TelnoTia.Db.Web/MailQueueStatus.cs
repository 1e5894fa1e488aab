/*
 * Mail queue states numbered from 1: Pending 1, Sent 2, Error 3.
 */
namespace TelnoTia.Db.Web
{
    public enum MailQueueStatus
    {
        Pending = 1,
        Sent,
        Error,
    }
}
