/*
 * Kinds of access-controlled item; each non-zero value is a distinct power of two.
 */
namespace TelnoTia.Db.Web.Access
{
    public enum AccessItemType
    {
        Unknown = 0,
        Field = 1,
        Role = 2,
        Document = 4,
        Point = 8,
        FormElement = 16,
        Phase = 32
    }
}
