/*
 * Reads and writes per-record overrides that mark an access item as Required, Recommended or Hide;
 * GetUserAccess applies them after the role-based settings.
 */
using System.Collections.Generic;
using TelnoTia.Db.Meta;
using static TelnoTia.Db.Meta.Model;
using System.Data;

namespace TelnoTia.Db.Web.Access
{
    public enum LocalProfileValue
    {
        Required = 1,
        Recommended = 2,
        Hide = 3
    }

    public class LocalProfile
    {
        public AccessItemType ItemType;
        public string ItemId;
        public LocalProfileValue Value;

        public static IList<LocalProfile> Get(DbSession session, Entity entity, object dataId) 
        {
            List<LocalProfile> result = new List<LocalProfile>();
            // If the existence check returns 0, an empty list is returned and the detail query is
            // skipped.
            if (session.DAO.IsExistsLocalProfile(entity.Id) == 0)
            {
                return result;
            }
            using (DataTable t = session.DAO.GetLocalProfileInfo(entity.Id, dataId))
            {
                foreach (DataRow row in t.Rows)
                {
                    // Value is cast from the stored integer with no range check, so an unlisted
                    // number becomes an unnamed enum value.
                    result.Add(new LocalProfile()
                                     {
                                         ItemType = AccessUtils.FromString(DbUtility.DbToString(row["ItemType"])),
                                         ItemId = DbUtility.DbToString(row["ItemId"]),
                                         Value = (LocalProfileValue)DbUtility.DbToInt(row["Value"]),
                                         LocalProfileId = DbUtility.DbToInt(row["LocalProfileId"]),
                                     }
                        );
                }
            }

            return result;
        }

        public static void SetLocalProfile(DbSession session, Entity entity, int dataId, AccessItemType itemType, string itemId, LocalProfileValue value)
        {
            // The item type is stored in its JS string form, which Get turns back with FromString.
            session.DAO.MergeLocalProfile(entity.Id, dataId, AccessUtils.ToJSString(itemType), itemId, (int)value);
        }

        public static void DeleteLocalProfile(DbSession session, Entity entity, int dataId, AccessItemType itemType, string itemId) 
        {
            session.DAO.DeleteLocalProfile(entity.Id, dataId, AccessUtils.ToJSString(itemType), itemId);
        }

        public int LocalProfileId;
    }
}
