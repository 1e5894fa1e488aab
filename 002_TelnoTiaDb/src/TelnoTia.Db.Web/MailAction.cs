/*
 * Mail actions; Insert and Edit are aliases that share the values of Create and Update.
 */
namespace TelnoTia.Db.Web
{
    public enum MailAction
    {
        Create,
        Update,
        Delete,
        Insert = Create,
        Edit = Update
    }
}
