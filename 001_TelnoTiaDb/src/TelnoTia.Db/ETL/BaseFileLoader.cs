/*
 * Empty subclass of BaseLoader; it adds no members of its own.
 */
using TelnoTia.Db.Meta;
using TelnoTia.Db.Utility;
namespace TelnoTia.Db.ETL
{
    public class BaseFileLoader : BaseLoader
    {
    }
}
