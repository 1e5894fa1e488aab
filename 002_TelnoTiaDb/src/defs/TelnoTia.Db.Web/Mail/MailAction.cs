namespace TelnoTia.Db.Web
{
    public enum MailAction
    {
        Create,
        Update,
        Delete
    }
}
